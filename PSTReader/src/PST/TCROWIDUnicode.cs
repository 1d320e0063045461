using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// The row index is 32-bit here, so each row ID is 8 bytes instead of 6.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct TCROWIDUnicode {
    public uint dwRowID;    // NID or dwPropID; if unicode, then the high bytes is 0
    public uint dwRowIndex; // this is used an an index int32
}
