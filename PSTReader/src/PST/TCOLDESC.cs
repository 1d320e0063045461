using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.3.4.2</b>: a column of a Table Context; the TCINFO header is followed by one
/// per column.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct TCOLDESC {
    public EpropertyType wPropType; // tag: the property type of the column
    public EpropertyTag wPropId;    // tag: the property ID of the column
    public ushort ibData;           // offset of the cell in a row
    public byte cbData;             // size of the cell: the value, or an HNID for a variable-size one
    public byte iBit;               // the cell's bit in the cell existence bitmap
}
