using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.7.7.1</b>: An SLBLOCK record is the key of an internal record (an internal record is a
/// record with a cLevel > 0) or self-terminal record in the Subnode Tree.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct SLBLOCKANSI {
    /// <summary>
    /// This header comes before the entry array, and cEnt gives how many entries follow.
    /// </summary>
    public EbType btype;        // Subnode
    /// <summary>
    /// cLevel decides whether the entries that follow are leaf or intermediate records.
    /// </summary>
    public byte cLevel;         // level greater than zero for intermediate records, zero for self-terminal records
    public ushort cEnt;         // count of records containing a real bid (sorted)
}
