using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// The 64-bit fields make each entry 16 bytes, twice the ANSI entry.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SIENTRYUnicode {
    public ulong nid;            // node ID of Subnode
    public ulong bid;            // bid of subnode
}
