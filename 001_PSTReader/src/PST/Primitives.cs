using System.Runtime.InteropServices;

namespace PSTReader.PST;

/// <summary><b>[MS-PST] Section 2.2.2.7.1</b>: page type of a page trailer.</summary>
enum Eptype : byte { BBT = 0x80, NBT = 0x81, FMap = 0x82, PMap = 0x83, AMap = 0x84, FPMap = 0x85, DL = 0x86 }

/// <summary>Block and heap client types: XBLOCK/XXBLOCK, SLBLOCK/SIBLOCK, TC, BTH, PC.</summary>
enum EbType : byte { XBlock = 0x01, SLBlock = 0x02, TC = 0x7C, BTH = 0xB5, PC = 0xBC }

/// <summary><b>[MS-OXCDATA] 2.11.1</b>: property types; MultipleFlag marks a multi-valued type.</summary>
enum EpropertyType : ushort
{
    Integer16 = 0x0002, Integer32 = 0x0003, Floating32 = 0x0004, Floating64 = 0x0005, Currency = 0x0006,
    FloatingTime = 0x0007, ErrorCode = 0x000A, Boolean = 0x000B, Object = 0x000D, Integer64 = 0x0014,
    String8 = 0x001E, String = 0x001F, Time = 0x0040, Guid = 0x0048, Binary = 0x0102, MultipleFlag = 0x1000
}

/// <summary>The property ids the reader uses ([MS-OXPROPS]).</summary>
enum EpropertyTag : ushort
{
    PidTagImportance = 0x0017, PidTagMessageClass = 0x001A, PidTagSubject = 0x0037, PidTagClientSubmitTime = 0x0039,
    PidTagSentRepresentingName = 0x0042, PidTagTransportMessageHeaders = 0x007D, PidTagRecipientType = 0x0C15,
    PidTagSenderName = 0x0C1A, PidTagSenderEmailAddress = 0x0C1F, PidTagDisplayCc = 0x0E03, PidTagDisplayTo = 0x0E04,
    PidTagMessageDeliveryTime = 0x0E06, PidTagMessageFlags = 0x0E07, PidTagMessageSize = 0x0E08, PidTagAttachSize = 0x0E20,
    PidTagBody = 0x1000, PidTagRtfCompressed = 0x1009, PidTagHtml = 0x1013, PidTagNativeBody = 0x1016,
    PidTagDisplayName = 0x3001, PidTagEmailAddress = 0x3003, PidTagContentCount = 0x3602, PidTagContentUnreadCount = 0x3603,
    PidTagAttachDataBinary = 0x3701, PidTagAttachFilename = 0x3704, PidTagAttachMethod = 0x3705, PidTagAttachLongFilename = 0x3707,
    PidTagAttachMimeTag = 0x370E, PidTagAttachContentId = 0x3712, PidTagAttachFlags = 0x3714, PidTagSmtpAddress = 0x39FE,
    PidTagInternetCodepage = 0x3FDE, PidTagMessageCodepage = 0x3FFD, PidTagSenderSmtpAddress = 0x5D01,
    PidTagLtpRowId = 0x67F2, PidTagPstPassword = 0x67FF, PidTagAttachmentHidden = 0x7FFE
}

/// <summary><b>[MS-PST] 2.3.3.2</b>: an HID (low 5 bits 0) or a subnode NID holding the value.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct HNID { public readonly uint Value; }

/// <summary><b>[MS-PST] 2.3.1.1</b>: heap id: type 5 bits, index, block index.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct HID { public readonly uint Value; }

/// <summary><b>[MS-PST] 2.2.2.1</b>: node id: type 5 bits, index 27 bits.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct NID { public readonly uint Value; }

/// <summary><b>[MS-PST] 2.2.2.4</b>: block reference of ANSI files.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct BREFANSI { public uint bid; public uint ib; }

/// <summary><b>[MS-PST] 2.2.2.4</b>: block reference of Unicode files.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct BREFUnicode { public ulong bid; public ulong ib; }
