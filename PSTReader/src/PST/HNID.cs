using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.3.3.2</b>: an HID, or the NID of the subnode that holds the value.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct HNID {
    public readonly uint Value;     // low 5 bits 0: an HID; otherwise a subnode NID
}
