using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.3.3.3</b>: PCBTH is a entry in the changeable table (tcInfoImp).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct PCBTH {
    /// <summary>
    /// Field order fixes the on-disk layout; reordering breaks every record read through this
    /// struct.
    /// </summary>
    public EpropertyTag wPropId;
    public EpropertyType wPropType;
    public HNID dwValueHnid;
}
