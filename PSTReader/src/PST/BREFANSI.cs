using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.4</b>: block reference of ANSI files.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct BREFANSI {
    public uint bid;        // block ID
    public uint ib;         // absolute file offset of the block or page
}
