using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.1</b>: node ID.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct NID {
    public readonly uint Value;     // type (5 bits), index (27 bits)
}
