using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.5</b>: Header ROOT structure; 72 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct RootANSI {
    /// <summary>
    /// Pack = 1 and this exact field order are what let the struct be read directly from the header
    /// bytes.
    /// </summary>
    public uint dwReserved;     // ignored
    public uint ibFileEof;      // absolute file offset to eof
    public uint ibAMapLast;     // absolute file offset to involuntarily last AMap (unless overwritten)
    public uint cbAMapFree;     // count of bytes of total free space in all AMaps (not used anywhere?)
    public uint cbPMapFree;     // count of bytes of total free space in all PMaps (not used anywhere?)
    /// <summary>
    /// The two BREF fields locate the B-tree roots, so all node and block lookups start from here.
    /// </summary>
    public BREFANSI BREFNBT;      // BREF structure pointing to the Node BTree (NBT)
    public BREFANSI BREFBBT;      // BREF structure pointing to the Block Btree (BBT)
    public byte fAMapValid;     // non-zero if all AMaps are valid
    public byte bReserved;      // ignored
    public ushort wReserved;    // ignored
}
