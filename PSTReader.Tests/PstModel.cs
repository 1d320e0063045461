namespace PSTReader.Tests;

public enum PstFormat
{
    Ansi,
    Unicode,
    Unicode4K
}

public enum PstCrypt
{
    None,
    Permute,
    Cyclic
}

public class TestRecipient
{
    public int Type = 1;            // 1 To, 2 Cc, 3 Bcc
    public string Name;
    public string Email;
}

public class TestAttachment
{
    public string FileName;
    public string DisplayName;
    public string ContentId;
    public byte[] Data;
    public TestMessage Embedded;    // an attached message, stored in place of Data
    public bool Hidden;
    public int Flags;               // PidTagAttachFlags: 4 = rendered inline in the HTML
}

public class TestMessage
{
    public string Subject;
    public string SubjectPrefix;
    public string MessageClass = "IPM.Note";
    public string SenderName;
    public string SenderEmail;
    public string DisplayTo;        // null: the names of the To recipients
    public string DisplayCc;        // null: the names of the Cc recipients
    public DateTime Delivery = new(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    public int Importance = 1;      // 0 low, 1 normal, 2 high
    public bool Read;
    public int Size;                // 0: a size reckoned from the contents
    public string Body;
    public byte[] Html;
    public int InternetCodepage;    // the code page of Html
    public string Rtf;              // stored LZFu-compressed
    public int? NativeBody;         // 1 text, 2 RTF, 3 HTML
    public string TransportHeaders;
    public List<TestRecipient> Recipients = new();
    public List<TestAttachment> Attachments = new();
}

public class TestFolder
{
    public string Name;
    public bool IsSearchFolder;
    public List<TestFolder> Folders = new();
    public List<TestMessage> Messages = new();
}

public class PstSpec
{
    public PstFormat Format = PstFormat.Unicode;
    public PstCrypt Crypt = PstCrypt.Permute;
    public string StoreName = "Test Store";
    public uint PasswordHash;
    public bool Zlib;               // Unicode4K only: compress the data blocks
    public int BTreeLeafMax;        // >0: at most this many entries per B-tree leaf page, forcing index pages
    public int BlockMax;            // >0: at most this many data bytes per block: more XBLOCKs, heap pages, subnodes
    public int SubnodeLeafMax;      // >0: at most this many SLENTRYs per SLBLOCK, forcing SIBLOCKs
    public int BthLeafMax;          // >0: at most this many records per BTH leaf, forcing BTH index levels
    public TestFolder Root = new() { Name = "Root" };
}
