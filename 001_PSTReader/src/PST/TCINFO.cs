using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.3.4.4</b>: The Table Context (TC) is defined by the TCINFO structure, which specifies which
/// columns appear in the table and in which order rows of data are stored.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct TCINFO {
    /// <summary>
    /// Field order and Pack = 1 must match the table header on disk, since it is read directly from
    /// bytes.
    /// </summary>
    public EbType btype;            // bType: MUST be set to bTypeTC (0x7C).
    public byte cCols;              // cCols: Count of columns in the table
    /// <summary>
    /// These unused offsets still take space and have to stay so later fields land at the right
    /// offsets.
    /// </summary>
    public ushort rgibTCI_4b;       // garbage; no longer used
    public ushort rgibTCI_2b;       // garbage; no longer used
    public ushort rgibTCI_1b;       // garbage; no longer used
    public ushort rgibTCI_bm;       // garbage; no longer used
    public HID hidRowIndex;         // hidRowIndex: An HID that points to the TCROWID record list.
    public HNID hnidRows;           // hnidRows: An HNID that points to the Row Matrix data.
    public HID hidIndex;            // hidIndex: Garbage; no longer used
}
