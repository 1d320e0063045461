namespace PSTReader.Tests;

public enum PstFormat { Ansi, Unicode, Unicode4K }
public enum PstCrypt { None, Permute, Cyclic }

public class TestRecipient { public int Type = 1; public string Name; public string Email; }

public class TestAttachment {
    public string FileName, DisplayName, ContentId;
    public byte[] Data;
    public TestMessage Embedded;
    public bool Hidden;
    public int Flags;
}

public class TestMessage {
    public string Subject, SubjectPrefix, MessageClass = "IPM.Note", SenderName, SenderEmail, DisplayTo, DisplayCc;
    public DateTime Delivery = new(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    public int Importance = 1;
    public bool Read;
    public int Size;
    public string Body;
    public byte[] Html;
    public int InternetCodepage;
    public string Rtf;
    public int? NativeBody;
    public string TransportHeaders;
    public List<TestRecipient> Recipients = new();
    public List<TestAttachment> Attachments = new();
    // more message properties, key = tag (id << 16 | type); values int, short, bool, long, double, DateTime, Guid, string, byte[], string[]
    public Dictionary<uint, object> Extra = new();
}

public class TestFolder {
    public string Name;
    public bool IsSearchFolder;
    public List<TestFolder> Folders = new();
    public List<TestMessage> Messages = new();
}

public class PstSpec {
    public PstFormat Format = PstFormat.Unicode;
    public PstCrypt Crypt = PstCrypt.Permute;
    public string StoreName = "Test Store";
    public uint PasswordHash;
    public bool Zlib;
    public int BTreeLeafMax;
    public int BlockMax;       // >0: at most this many data bytes per block (heap pages included): more XBLOCKs/XXBLOCKs, heap pages, subnode values
    public int SubnodeLeafMax; // >0: at most this many SLENTRYs per SLBLOCK, forcing SIBLOCKs
    public int BthLeafMax;     // >0: at most this many records per BTH leaf, forcing BTH index levels
    public TestFolder Root = new() { Name = "Root" };
}
