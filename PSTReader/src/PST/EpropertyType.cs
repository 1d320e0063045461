namespace PSTReader.PST;

/// <summary>
/// <b>[MS-OXCDATA] Section 2.11.1</b>: property types.
/// </summary>
enum EpropertyType : ushort {
    Integer16 = 0x0002,     // 2-byte signed integer
    Integer32 = 0x0003,     // 4-byte signed integer
    Floating32 = 0x0004,    // 4-byte floating point number
    Floating64 = 0x0005,    // 8-byte floating point number
    Currency = 0x0006,      // 8-byte signed integer, scaled by 10000
    FloatingTime = 0x0007,  // 8-byte floating point number of days since 1899-12-30
    ErrorCode = 0x000A,     // 4-byte error code
    Boolean = 0x000B,       // 1 byte, zero for false
    Object = 0x000D,        // object, such as an attached message
    Integer64 = 0x0014,     // 8-byte signed integer
    String8 = 0x001E,       // string in the message's code page
    String = 0x001F,        // UTF-16LE string
    Time = 0x0040,          // 8-byte FILETIME
    Guid = 0x0048,          // 16-byte GUID
    Binary = 0x0102         // counted bytes
}
