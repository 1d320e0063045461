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
    const uint NidMessageStore = 0x21, NidRootFolder = 0x122, NidAttachmentTable = 0x671, NidRecipientTable = 0x692;

    public XstFile(string fileName) { FileName = fileName; }
    public string FileName { get; }
    public XstProperties Xst { get; private set; }

    /// <summary>Reads the store's name and password hash; a file that is not a PST/OST gives neither.</summary>
    public XstProperties ReadXstProperties()
    {
        Xst = new XstProperties();
        using var ndb = Ndb.Open(FileName);
        if (ndb != null)
        {
            var p = ndb.PC(ndb.FindNode(NidMessageStore).Value);
            Xst.DisplayName = p.Str(PidTagDisplayName);
            Xst.PasswordHash = (uint)p.Int(PidTagPstPassword);
        }
        return Xst;
    }

    /// <summary>The root folder with its subfolder tree; null when the file is not a PST/OST read here.</summary>
    public Folder ReadFolderTree()
    {
        using var ndb = Ndb.Open(FileName);
        if (ndb == null) return null;
        var root = NewFolder(NidRootFolder, ndb.PC(ndb.FindNode(NidRootFolder).Value));
        ReadFolders(ndb, root);
        return root;
    }

    Folder NewFolder(uint nid, PropSet p) => new Folder
    {
        XstFile = this, Nid = nid, Name = p.Str(PidTagDisplayName),
        ContentCount = (uint)p.Int(PidTagContentCount), ContentUnreadCount = (uint)p.Int(PidTagContentUnreadCount)
    };

    void ReadFolders(Ndb ndb, Folder folder)
    {
        if (ndb.FindNode(folder.Nid & ~0x1Fu | 0x0D) is not Node node) return;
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
        if (ndb.FindNode(folder.Nid & ~0x1Fu | 0x0E) is not Node node) return;
        foreach (var (id, row) in ndb.Table(node))
        {
            var m = new Message { Folder = folder, Nid = id };
            m.Fill(row);
            folder.Messages.Add(m);
        }
    }

    /// <summary>Reads a message's properties, bodies, recipients and attachments; may be called again.</summary>
    public void ReadMessageDetails(Message message)
    {
        using var ndb = Ndb.Open(FileName);
        ReadMessage(ndb, message, message.Node ?? ndb.FindNode(message.Nid).Value);
    }

    void ReadMessage(Ndb ndb, Message m, Node node)
    {
        var subs = ndb.SubNodes(node.Sub);
        var p = ndb.PC(node, subs);
        m.Fill(p);
        m.Properties.Clear();
        m.Properties.AddRange(p.Select(x => new Property { Id = (ushort)x.Key, Value = x.Value }));
        m.Body = p.Str(PidTagBody);
        m.BodyHtml = p.TryGetValue(PidTagHtml, out var html) ? html as string
            ?? Encoding.GetEncoding(p.Int(PidTagInternetCodepage, p.Int(PidTagMessageCodepage, 1252))).GetString((byte[])html) : null;
        m.BodyRtf = p.Bin(PidTagRtfCompressed) is byte[] rtf ? Rtf.Decompress(rtf) : null;
        bool hasHtml = m.BodyHtml != null, hasRtf = m.BodyRtf != null, hasText = m.Body != null;
        int native = p.Int(PidTagNativeBody);
        if (native == 1 && hasText || native == 2 && hasRtf || native == 3 && hasHtml) (hasHtml, hasRtf, hasText) = (native == 3, native == 2, native == 1);
        (m.IsBodyHtml, m.IsBodyRtf, m.IsBodyText) = (hasHtml, !hasHtml && hasRtf, !hasHtml && !hasRtf && hasText);

        string senderName = p.Str(PidTagSenderName), senderAddress = p.Str(PidTagSenderSmtpAddress) ?? p.Str(PidTagSenderEmailAddress);
        m.Recipients.Clear();
        m.Recipients.Add(new Recipient { RecipientType = RecipientType.Originator, DisplayName = senderName, Address = senderAddress });
        if (subs.TryGetValue(NidRecipientTable, out var recipients))
            foreach (var (_, row) in ndb.Table(recipients))
                m.Recipients.Add(new Recipient
                {
                    RecipientType = (RecipientType)row.Int(PidTagRecipientType), DisplayName = row.Str(PidTagDisplayName),
                    Address = row.Str(PidTagSmtpAddress) ?? row.Str(PidTagEmailAddress)
                });
        m.Header.FromAddress = MailAddressOf(senderAddress, senderName);
        m.Header.ToAddresses.Clear();
        m.Header.ToAddresses.AddRange(m.Recipients.Where(r => r.RecipientType == RecipientType.To).Select(r => MailAddressOf(r.Address, r.DisplayName)).OfType<MailAddress>());
        m.Header.CcAddresses.Clear();
        m.Header.CcAddresses.AddRange(m.Recipients.Where(r => r.RecipientType == RecipientType.Cc).Select(r => MailAddressOf(r.Address, r.DisplayName)).OfType<MailAddress>());

        m.Attachments.Clear();
        if (subs.TryGetValue(NidAttachmentTable, out var attachments))
            foreach (var (id, _) in ndb.Table(attachments))
            {
                var a = ndb.PC(subs[id], PidTagAttachDataBinary);
                int method = a.Int(PidTagAttachMethod);
                string cid = a.Str(PidTagAttachContentId);
                m.Attachments.Add(new Attachment
                {
                    Owner = m, Node = subs[id], FileName = a.Str(PidTagAttachLongFilename) ?? a.Str(PidTagAttachFilename) ?? (method == 5 ? a.Str(PidTagDisplayName) : null),
                    DisplayName = a.Str(PidTagDisplayName), Size = a.Int(PidTagAttachSize), IsFile = method == 1, IsEmail = method == 5,
                    ContentId = cid, MimeTag = a.Str(PidTagAttachMimeTag), Hidden = a.Bool(PidTagAttachmentHidden),
                    IsInline = (a.Int(PidTagAttachFlags) & 4) != 0 || cid != null && m.BodyHtml?.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase) == true
                });
            }
        m.IsDetailRead = true;
    }

    static MailAddress MailAddressOf(string address, string displayName)
    {
        try { return new MailAddress(address, displayName); }
        catch (Exception) { return null; }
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
        var subs = ndb.SubNodes(attachment.Node.Sub);
        var value = ndb.PC(attachment.Node, subs).GetValueOrDefault(PidTagAttachDataBinary);
        if (value is byte[] data) stream.Write(data);
        else if (value is PtypObjectValue o && attachment.IsEmail)
        {
            var m = new Message { Folder = attachment.Owner.Folder, Node = subs[o.Nid] };
            ReadMessage(ndb, m, m.Node.Value);
            EML.ConvertFromMessage(stream, m);
        }
        else if (value is PtypObjectValue ole) stream.Write(ndb.ReadAll(subs[ole.Nid].Data));
    }

    /// <summary>Writes an attachment to a file; a given time becomes its creation and last-write time.</summary>
    public void SaveAttachment(string fileName, DateTime? creationTime, Attachment attachment)
    {
        using (var stream = File.Create(fileName)) SaveAttachment(stream, attachment);
        if (creationTime is DateTime time)
        {
            File.SetCreationTime(fileName, time);
            File.SetLastWriteTime(fileName, time);
        }
    }
}
