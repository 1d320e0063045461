using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// The ANSI row ID is 6 bytes in total, so dwRowIndex is a ushort here.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct TCROWIDANSI {
    public uint dwRowID;    // NID or dwPropID; if unicode, then the high bytes is 0
    public ushort dwRowIndex; // this is used as an index int32
}
