using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.4</b>: block reference of Unicode files.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct BREFUnicode {
    public ulong bid;       // block ID
    public ulong ib;        // absolute file offset of the block or page
}
