namespace PSTReader.PST;

/// <summary>
/// <b>[MS-OXPROPS]</b>: the property IDs the reader uses.
/// </summary>
enum EpropertyTag : ushort {
    PidTagImportance = 0x0017,                  // low, normal or high
    PidTagMessageClass = 0x001A,                // e.g. IPM.Note
    PidTagSubject = 0x0037,                     // may start with 0x01 and the prefix length
    PidTagClientSubmitTime = 0x0039,            // time the sender sent the message
    PidTagSentRepresentingName = 0x0042,        // display name of the user the sender represents
    PidTagTransportMessageHeaders = 0x007D,     // the Internet headers
    PidTagRecipientType = 0x0C15,               // to, cc or bcc
    PidTagSenderName = 0x0C1A,                  // sender's display name
    PidTagSenderEmailAddress = 0x0C1F,          // sender's address, of any address type
    PidTagDisplayCc = 0x0E03,                   // display names of the Cc recipients
    PidTagDisplayTo = 0x0E04,                   // display names of the To recipients
    PidTagMessageDeliveryTime = 0x0E06,         // time the message was received
    PidTagMessageFlags = 0x0E07,                // read, has attachment, ...
    PidTagMessageSize = 0x0E08,                 // size of the message in bytes
    PidTagAttachSize = 0x0E20,                  // size of the attachment in bytes
    PidTagBody = 0x1000,                        // plain text body
    PidTagRtfCompressed = 0x1009,               // RTF body, compressed
    PidTagHtml = 0x1013,                        // HTML body
    PidTagNativeBody = 0x1016,                  // the body format the message was written in
    PidTagDisplayName = 0x3001,                 // display name of a store, folder, recipient or attachment
    PidTagEmailAddress = 0x3003,                // recipient's address, of any address type
    PidTagContentCount = 0x3602,                // number of messages in a folder
    PidTagContentUnreadCount = 0x3603,          // number of unread messages in a folder
    PidTagAttachDataBinary = 0x3701,            // attachment content, or the attached message as an object
    PidTagAttachFilename = 0x3704,              // attachment's short file name
    PidTagAttachMethod = 0x3705,                // 1 by value, 5 attached message, ...
    PidTagAttachLongFilename = 0x3707,          // attachment's long file name
    PidTagAttachMimeTag = 0x370E,               // attachment's MIME type
    PidTagAttachContentId = 0x3712,             // content ID an HTML body refers to
    PidTagAttachFlags = 0x3714,                 // 4: rendered in the body
    PidTagSmtpAddress = 0x39FE,                 // recipient's SMTP address
    PidTagInternetCodepage = 0x3FDE,            // code page of the HTML body
    PidTagMessageCodepage = 0x3FFD,             // code page of the message's 8-bit strings
    PidTagSenderSmtpAddress = 0x5D01,           // sender's SMTP address
    PidTagPstPassword = 0x67FF,                 // CRC-32 of the store's password
    PidTagAttachmentHidden = 0x7FFE             // attachment not shown to the user
}
