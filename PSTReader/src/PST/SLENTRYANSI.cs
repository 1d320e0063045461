using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.7.7.3</b>: A SLENTRY record is the leaf (level 0) data in the Subnode Leaf Tree.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SLENTRYANSI {
    /// <summary>
    /// The layout must match the file's leaf entries exactly; a zero bidSub means the node has no
    /// subnode block.
    /// </summary>
    public uint nid;            // NID of this node
    public uint bidData;        // bid of data block for this node
    public uint bidSub;         // bid of subnode block for this node if exists or 0 otherwise
}
