using System.Linq;

namespace PSTReader;

/// <summary>
/// <b>[MS-PST] Section 5.3</b>: CRC-32 with the reflected IEEE table, the caller's start value and no
/// inversion.
/// </summary>
public static class CRC32
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(index => TableEntry((uint)index)).ToArray();

    private static uint TableEntry(uint value)
    {
        for (int bit = 0; bit < 8; bit++)
        {
            if ((value & 1) != 0)
            {
                value = 0xEDB88320 ^ (value >> 1);
            }
            else
            {
                value >>= 1;
            }
        }

        return value;
    }

    public static uint ComputeCRC(uint start, byte[] data)
    {
        uint crc = start;
        foreach (var value in data)
        {
            crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }
}
