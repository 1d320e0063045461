namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2.2.7.1</b>: page type of a page trailer.
/// </summary>
enum Eptype : byte {
    BBT = 0x80,     // Block BTree page
    NBT = 0x81,     // Node BTree page
    FMap = 0x82,    // Free Map page
    PMap = 0x83,    // Allocation Page Map page
    AMap = 0x84,    // Allocation Map page
    FPMap = 0x85,   // Free Page Map page
    DL = 0x86       // Density List page
}
