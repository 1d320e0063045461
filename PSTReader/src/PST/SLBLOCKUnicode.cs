using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// dwPadding pads the header to 8 bytes so the 64-bit entries that follow are aligned in the file.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SLBLOCKUnicode {
    public EbType btype;        // Subnode
    public byte cLevel;         // level greater than zero for intermediate records, zero for self-terminal records
    public ushort cEnt;         // count of records containing a real bid (sorted)
    public uint dwPadding;
}
