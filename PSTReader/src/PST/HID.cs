using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.3.1.1</b>: heap ID, the place of an allocation in a heap on node.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct HID {
    public readonly uint Value;     // type (5 bits, 0), allocation index (11 bits, 14 in 4K files), heap page index
}
