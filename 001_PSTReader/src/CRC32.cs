using System.Linq;

namespace PSTReader;

/// <summary><b>[MS-PST] 5.3</b>: CRC-32 with the reflected IEEE table, the caller's start value and no inversion.</summary>
public static class CRC32
{
    static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint ComputeCRC(uint start, byte[] data)
    {
        uint crc = start;
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
