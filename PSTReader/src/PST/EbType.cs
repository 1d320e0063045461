namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Sections 2.2.2.8.3 and 2.3.1.2</b>: type byte of an internal block and client signature of a heap.
/// </summary>
enum EbType : byte {
    XBlock = 0x01,  // XBLOCK or XXBLOCK
    SLBlock = 0x02, // SLBLOCK or SIBLOCK
    TC = 0x7C,      // Table Context
    BTH = 0xB5,     // BTree-on-Heap
    PC = 0xBC       // Property Context
}
