using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// Each entry is 24 bytes; a zero bidSub means the node has no subnode block.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SLENTRYUnicode {
    public ulong nid;            // NID of this node
    public ulong bidData;        // bid of data block for this node
    public ulong bidSub;         // bid of subnode block for this node if exists or 0 otherwise
}
