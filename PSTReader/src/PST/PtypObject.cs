/*
 * Two packed layouts, one public and one internal, each pairing a node identifier with a size.
 */
using System.Runtime.InteropServices;

namespace PSTReader.PST;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PtypObjectValue {
    public uint Nid;
    public uint ulSize;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct PtypObjectProperty {
    public NID nid;
    public uint ulSize;
}
