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
    /// Row layout: the ends of the 4/8-byte, 2-byte and 1-byte cell groups, then the row size; the
    /// cell existence bitmap runs from rgibTCI_1b to rgibTCI_bm.
    /// </summary>
    public ushort rgibTCI_4b;       // end of the 4- and 8-byte cells
    public ushort rgibTCI_2b;       // end of the 2-byte cells
    public ushort rgibTCI_1b;       // end of the 1-byte cells, start of the cell existence bitmap
    public ushort rgibTCI_bm;       // row size
    public HID hidRowIndex;         // hidRowIndex: An HID that points to the TCROWID record list.
    public HNID hnidRows;           // hnidRows: An HNID that points to the Row Matrix data.
    public HID hidIndex;            // hidIndex: Garbage; no longer used
}
