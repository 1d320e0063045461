using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// Same 8-byte header as the ANSI form; only the width of the block IDs that follow differs.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct XBLOCKUnicode {
    public EbType btype;        // Extended block: XBLOCK
    public byte cLevel;         // Level of blocks: either 1(XBLOCK) or 2(XXBLOCK)
    public ushort cEnt;         // Count of block locations
    public uint lcbTotal;       // Total encoded size in bytes (without padding)
}
