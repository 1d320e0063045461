namespace PSTReader.PST;

public class Attachment
{
    internal Message Owner;
    internal Node Node;
    /// <summary>Content kept in memory (attachments of an S/MIME message's inner MIME entity).</summary>
    internal byte[] Content;
    internal string MimeTag;
    public string FileName { get; set; }        // long name, else short name
    public string DisplayName { get; set; }
    public long Size { get; set; }
    public bool IsFile { get; set; }            // attach method 1 (by value)
    public bool IsEmail { get; set; }           // attach method 5 (embedded message)
    public string ContentId { get; set; }
    public bool Hidden { get; set; }            // PidTagAttachmentHidden
    public bool IsInline { get; set; }          // PidTagAttachFlags & 4, or a content id the HTML references
}
