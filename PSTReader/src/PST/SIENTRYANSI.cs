using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.7.7.2</b>: A SIENTRY record is the leaf (level 0) data in the Subnode Branch Tree.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SIENTRYANSI {
    /// <summary>
    /// Both fields are 32-bit in the ANSI layout; the Unicode variant widens them to 64 bits.
    /// </summary>
    public uint nid;            // node ID of Subnode
    public uint bid;            // bid of subnode
}
