using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.8.3.2.2</b>: An XBLOCK record points to data blocks.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct XBLOCKANSI {
    /// <summary>
    /// Pack = 1 keeps this 8-byte header unpadded ahead of the block ID array.
    /// </summary>
    public EbType btype;        // Extended block: XBLOCK
    /// <summary>
    /// cLevel tells whether the entries point to data blocks or to further extended blocks.
    /// </summary>
    public byte cLevel;         // Level of blocks: either 1(XBLOCK) or 2(XXBLOCK)
    public ushort cEnt;         // Count of block locations
    public uint lcbTotal;       // Total encoded size in bytes (without padding)
}
