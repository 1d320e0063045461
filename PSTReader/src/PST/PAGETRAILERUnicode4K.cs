/*
 * Packed page trailer layout, mapped field by field onto raw bytes without padding.
 */
using System.Runtime.InteropServices;

namespace PSTReader.PST;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct PAGETRAILERUnicode4K {
    public Eptype ptype;
    public Eptype ptypeRepeat;
    public ushort wSig;
    public uint dwCRC;
    public ulong bid;
    public ulong unknown;
}
