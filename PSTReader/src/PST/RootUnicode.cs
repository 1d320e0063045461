using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.5</b>: Header ROOT structure; 72 bytes
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct RootUnicode {
    /// <summary>
    /// Offsets and free-space counts are 64-bit in this layout, unlike the 32-bit ANSI root.
    /// </summary>
    public uint dwReserved;     // ignored
    public ulong ibFileEof;      // absolute file offset to eof
    public ulong ibAMapLast;     // absolute file offset to involuntarily last AMap (unless overwritten)
    public ulong cbAMapFree;     // count of bytes of total free space in all AMaps (not used anywhere?)
    public ulong cbPMapFree;     // count of bytes of total free space in all PMaps (not used anywhere?)
    /// <summary>
    /// The two BREF fields locate the B-tree roots and must remain at these offsets.
    /// </summary>
    public BREFUnicode BREFNBT;      // BREF structure pointing to the Node BTree (NBT)
    public BREFUnicode BREFBBT;      // BREF structure pointing to the Block Btree (BBT)
    public byte fAMapValid;     // non-zero if all AMaps are valid
    public byte bReserved;      // ignored
    public ushort wReserved;    // ignored
}
