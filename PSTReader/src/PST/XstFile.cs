using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using static PSTReader.PST.EpropertyTag;

namespace PSTReader.PST;

/// <summary>The store's properties.</summary>
public class XstProperties
{
    public string DisplayName { get; set; }
    public uint PasswordHash { get; set; }
}

/// <summary>
/// A PST or OST file (ANSI, Unicode or Unicode 4K). Each call opens the file, reads what it needs and
/// closes it again, so the file is never held open between calls.
/// </summary>
public class XstFile
{
    private const uint NidMessageStore = 0x21;
    private const uint NidRootFolder = 0x122;
    private const uint NidAttachmentTable = 0x671;
    private const uint NidRecipientTable = 0x692;
    private const uint NidTypeHierarchyTable = 0x0D;    // a folder's subfolders
    private const uint NidTypeContentsTable = 0x0E;     // a folder's messages
    private const int AttachMethodByValue = 1;
    private const int AttachMethodEmbeddedMessage = 5;
    private const int AttachFlagRenderedInBody = 4;

    public XstFile(string fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }
    public XstProperties Xst { get; private set; }

    /// <summary>Reads the store's name and password hash; a file that is not a PST/OST gives neither.</summary>
    public XstProperties ReadXstProperties()
    {
        Xst = new XstProperties();
        using var ndb = Ndb.Open(FileName);
        if (ndb != null)
        {
            var properties = ndb.PC(ndb.FindNode(NidMessageStore).Value);
            Xst.DisplayName = properties.Str(PidTagDisplayName);
            Xst.PasswordHash = (uint)properties.Int(PidTagPstPassword);
        }

        return Xst;
    }

    /// <summary>The root folder with its subfolder tree; null when the file is not a PST/OST read here.</summary>
    public Folder ReadFolderTree()
    {
        using var ndb = Ndb.Open(FileName);
        if (ndb == null)
        {
            return null;
        }

        var root = NewFolder(NidRootFolder, ndb.PC(ndb.FindNode(NidRootFolder).Value));
        ReadFolders(ndb, root);
        return root;
    }

    private Folder NewFolder(uint nid, PropSet properties)
    {
        return new Folder
        {
            XstFile = this,
            Nid = nid,
            Name = properties.Str(PidTagDisplayName),
            ContentCount = (uint)properties.Int(PidTagContentCount),
            ContentUnreadCount = (uint)properties.Int(PidTagContentUnreadCount)
        };
    }

    /// <summary>The NID of a folder's table of the given type: the folder's NID index with that type.</summary>
    private static uint TableNid(Folder folder, uint nidType)
    {
        return folder.Nid & ~0x1Fu | nidType;
    }

    private void ReadFolders(Ndb ndb, Folder folder)
    {
        if (ndb.FindNode(TableNid(folder, NidTypeHierarchyTable)) is not Node node)
        {
            return;
        }

        foreach (var (id, row) in ndb.Table(node))
        {
            var child = NewFolder(id, row);
            folder.Folders.Add(child);
            ReadFolders(ndb, child);
        }
    }

    /// <summary>Replaces folder.Messages with the rows of its contents table (none without one).</summary>
    public void ReadMessages(Folder folder)
    {
        folder.Messages.Clear();
        using var ndb = Ndb.Open(FileName);
        if (ndb.FindNode(TableNid(folder, NidTypeContentsTable)) is not Node node)
        {
            return;
        }

        foreach (var (id, row) in ndb.Table(node))
        {
            var message = new Message { Folder = folder, Nid = id };
            message.Fill(row);
            folder.Messages.Add(message);
        }
    }

    /// <summary>Reads a message's properties, bodies, recipients and attachments; may be called again.</summary>
    public void ReadMessageDetails(Message message)
    {
        using var ndb = Ndb.Open(FileName);
        ReadMessage(ndb, message, message.Node ?? ndb.FindNode(message.Nid).Value);
    }

    private void ReadMessage(Ndb ndb, Message message, Node node)
    {
        var subNodes = ndb.SubNodes(node.Sub);
        var properties = ndb.PC(node, subNodes);
        message.Fill(properties);
        message.Properties.Clear();
        foreach (var property in properties)
        {
            message.Properties.Add(new Property { Id = (ushort)property.Key, Value = property.Value });
        }

        ReadBodies(message, properties);
        ReadRecipients(ndb, message, properties, subNodes);
        ReadAttachments(ndb, message, subNodes);
        message.IsDetailRead = true;
    }

    /// <summary>
    /// Reads the text, HTML and RTF bodies, and shows the first of HTML, RTF and text that the message
    /// has; PidTagNativeBody, when the message has that body, chooses it instead.
    /// </summary>
    private static void ReadBodies(Message message, PropSet properties)
    {
        message.Body = properties.Str(PidTagBody);
        if (properties.TryGetValue(PidTagHtml, out var html))
        {
            // A binary HTML body is in the Internet code page, else in the message's.
            int codePage = properties.Int(PidTagInternetCodepage, properties.Int(PidTagMessageCodepage, 1252));
            message.BodyHtml = html as string ?? Encoding.GetEncoding(codePage).GetString((byte[])html);
        }
        else
        {
            message.BodyHtml = null;
        }

        byte[] rtf = properties.Bin(PidTagRtfCompressed);
        message.BodyRtf = rtf == null ? null : Rtf.Decompress(rtf);

        bool hasHtml = message.BodyHtml != null;
        bool hasRtf = message.BodyRtf != null;
        bool hasText = message.Body != null;
        int nativeBody = properties.Int(PidTagNativeBody);
        if (nativeBody == 1 && hasText || nativeBody == 2 && hasRtf || nativeBody == 3 && hasHtml)
        {
            hasText = nativeBody == 1;
            hasRtf = nativeBody == 2;
            hasHtml = nativeBody == 3;
        }

        message.IsBodyHtml = hasHtml;
        message.IsBodyRtf = !hasHtml && hasRtf;
        message.IsBodyText = !hasHtml && !hasRtf && hasText;
    }

    /// <summary>
    /// The sender as the Originator, then the rows of the recipient table; also the header's addresses.
    /// </summary>
    private static void ReadRecipients(Ndb ndb, Message message, PropSet properties, Dictionary<uint, Node> subNodes)
    {
        string senderName = properties.Str(PidTagSenderName);
        string senderAddress = properties.Str(PidTagSenderSmtpAddress) ?? properties.Str(PidTagSenderEmailAddress);
        message.Recipients.Clear();
        message.Recipients.Add(new Recipient
        {
            RecipientType = RecipientType.Originator,
            DisplayName = senderName,
            Address = senderAddress
        });
        if (subNodes.TryGetValue(NidRecipientTable, out var recipientTable))
        {
            foreach (var (_, row) in ndb.Table(recipientTable))
            {
                message.Recipients.Add(new Recipient
                {
                    RecipientType = (RecipientType)row.Int(PidTagRecipientType),
                    DisplayName = row.Str(PidTagDisplayName),
                    Address = row.Str(PidTagSmtpAddress) ?? row.Str(PidTagEmailAddress)
                });
            }
        }

        message.Header.FromAddress = MailAddressOf(senderAddress, senderName);
        message.Header.ToAddresses.Clear();
        message.Header.ToAddresses.AddRange(MailAddressesOf(message, RecipientType.To));
        message.Header.CcAddresses.Clear();
        message.Header.CcAddresses.AddRange(MailAddressesOf(message, RecipientType.Cc));
    }

    /// <summary>The recipients of a type that have an address MailAddress accepts.</summary>
    private static IEnumerable<MailAddress> MailAddressesOf(Message message, RecipientType recipientType)
    {
        return message.Recipients
            .Where(recipient => recipient.RecipientType == recipientType)
            .Select(recipient => MailAddressOf(recipient.Address, recipient.DisplayName))
            .OfType<MailAddress>();
    }

    private static MailAddress MailAddressOf(string address, string displayName)
    {
        try
        {
            return new MailAddress(address, displayName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The rows of the attachment table, each read from its own property context without its content.
    /// An attachment is inline when flagged so, or when the HTML body refers to its content ID.
    /// </summary>
    private static void ReadAttachments(Ndb ndb, Message message, Dictionary<uint, Node> subNodes)
    {
        message.Attachments.Clear();
        if (!subNodes.TryGetValue(NidAttachmentTable, out var attachmentTable))
        {
            return;
        }

        foreach (var (id, _) in ndb.Table(attachmentTable))
        {
            var properties = ndb.PC(subNodes[id], PidTagAttachDataBinary);
            int method = properties.Int(PidTagAttachMethod);
            string displayName = properties.Str(PidTagDisplayName);
            string contentId = properties.Str(PidTagAttachContentId);
            string fileName = properties.Str(PidTagAttachLongFilename) ?? properties.Str(PidTagAttachFilename);
            if (fileName == null && method == AttachMethodEmbeddedMessage)
            {
                // An attached message has no file name of its own.
                fileName = displayName;
            }

            bool isFlaggedInline = (properties.Int(PidTagAttachFlags) & AttachFlagRenderedInBody) != 0;
            bool isReferenced = contentId != null
                && message.BodyHtml?.Contains("cid:" + contentId, StringComparison.OrdinalIgnoreCase) == true;
            message.Attachments.Add(new Attachment
            {
                Owner = message,
                Node = subNodes[id],
                FileName = fileName,
                DisplayName = displayName,
                Size = properties.Int(PidTagAttachSize),
                IsFile = method == AttachMethodByValue,
                IsEmail = method == AttachMethodEmbeddedMessage,
                ContentId = contentId,
                MimeTag = properties.Str(PidTagAttachMimeTag),
                Hidden = properties.Bool(PidTagAttachmentHidden),
                IsInline = isFlaggedInline || isReferenced
            });
        }
    }

    /// <summary>Writes an attachment's content; an attached message is written as EML.</summary>
    public void SaveAttachment(Stream stream, Attachment attachment)
    {
        if (attachment.Content != null)
        {
            stream.Write(attachment.Content);
            return;
        }

        using var ndb = Ndb.Open(FileName);
        var subNodes = ndb.SubNodes(attachment.Node.Sub);
        var value = ndb.PC(attachment.Node, subNodes).GetValueOrDefault(PidTagAttachDataBinary);
        if (value is byte[] data)
        {
            stream.Write(data);
        }
        else if (value is PtypObjectValue attachedMessage && attachment.IsEmail)
        {
            var message = new Message { Folder = attachment.Owner.Folder, Node = subNodes[attachedMessage.Nid] };
            ReadMessage(ndb, message, message.Node.Value);
            EML.ConvertFromMessage(stream, message);
        }
        else if (value is PtypObjectValue attachedObject)
        {
            stream.Write(ndb.ReadAll(subNodes[attachedObject.Nid].Data));
        }
    }

    /// <summary>Writes an attachment to a file; a given time becomes its creation and last-write time.</summary>
    public void SaveAttachment(string fileName, DateTime? creationTime, Attachment attachment)
    {
        using (var stream = File.Create(fileName))
        {
            SaveAttachment(stream, attachment);
        }

        if (creationTime is DateTime time)
        {
            File.SetCreationTime(fileName, time);
            File.SetLastWriteTime(fileName, time);
        }
    }
}
