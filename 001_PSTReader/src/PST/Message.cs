using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.Pkcs;
using System.Windows;
using System.Windows.Documents;
using MimeKit;
using MimeKit.Cryptography;
using static PSTReader.PST.EpropertyTag;

namespace PSTReader.PST;

public class MessageHeader
{
    public MailAddress FromAddress { get; set; }
    public List<MailAddress> ToAddresses { get; } = new();
    public List<MailAddress> CcAddresses { get; } = new();
}

public class Message
{
    internal uint Nid;
    internal Node? Node;                        // set for an attached message, which has no NID of its own
    internal byte[] BodyRtf;                    // decompressed PidTagRtfCompressed
    public Folder Folder { get; set; }
    public string Subject { get; set; }
    public string From { get; set; }            // sender display name
    public string To { get; set; }              // PidTagDisplayTo
    public string Cc { get; set; }              // PidTagDisplayCc
    public DateTime? Date { get; set; }         // delivery time, else submit time (local time)
    public long Size { get; set; }
    public MessageImportance Importance { get; set; }
    public bool HasAttachment { get; set; }
    public string MessageClass { get; set; }
    public bool IsEncryptedOrSigned => MessageClass?.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsDetailRead { get; set; }
    public string PlainTextBody { get; set; }
    public MessageHeader Header { get; } = new();
    public string Body { get; set; }
    public string BodyHtml { get; set; }
    public bool IsBodyHtml { get; set; }
    public bool IsBodyRtf { get; set; }
    public bool IsBodyText { get; set; }
    /// <summary>Originator (the sender) first, then the recipient table's rows.</summary>
    public List<Recipient> Recipients { get; } = new();
    public List<Attachment> Attachments { get; } = new();
    public List<Property> Properties { get; } = new();

    /// <summary>Sets the list columns from a contents table row or the message's own properties.</summary>
    internal void Fill(PropSet p)
    {
        var subject = p.Str(PidTagSubject);
        Subject = subject?.Length >= 2 && subject[0] == '\u0001' ? subject[2..] : subject;
        From = p.Str(PidTagSenderName) ?? p.Str(PidTagSentRepresentingName);
        To = p.Str(PidTagDisplayTo);
        Cc = p.Str(PidTagDisplayCc);
        Date = (p.Time(PidTagMessageDeliveryTime) ?? p.Time(PidTagClientSubmitTime))?.ToLocalTime();
        Size = p.Int(PidTagMessageSize);
        Importance = (MessageImportance)p.Int(PidTagImportance, 1);
        int flags = p.Int(PidTagMessageFlags);
        HasAttachment = (flags & 0x10) != 0;
        MessageClass = p.Str(PidTagMessageClass);
    }

    public string GetBodyAsHtmlString() => IsBodyHtml ? BodyHtml : $"<html><body><pre>{WebUtility.HtmlEncode(Body)}</pre></body></html>";

    public FlowDocument GetBodyAsFlowDocument()
    {
        var doc = new FlowDocument();
        if (BodyRtf != null) new TextRange(doc.ContentStart, doc.ContentEnd).Load(new MemoryStream(BodyRtf), DataFormats.Rtf);
        return doc;
    }

    /// <summary>Replaces each cid: reference to an attachment by a data: URI of its content.</summary>
    public string EmbedAttachments(string html, XstFile file)
    {
        foreach (var a in Attachments.Where(a => a.ContentId != null && html.Contains("cid:" + a.ContentId, StringComparison.OrdinalIgnoreCase)))
        {
            var content = new MemoryStream();
            file.SaveAttachment(content, a);
            html = html.Replace("cid:" + a.ContentId, $"data:{a.MimeTag ?? "application/octet-stream"};base64,{Convert.ToBase64String(content.ToArray())}", StringComparison.OrdinalIgnoreCase);
            a.IsInline = true;
        }
        return html;
    }

    /// <summary>From, Sent, To, Cc and Subject lines; addresses shown when displayEmailType is set.</summary>
    string[] PrintHeader(bool displayEmailType) => new[]
    {
        $"From: {From}{(displayEmailType && Header.FromAddress != null ? $" <{Header.FromAddress.Address}>" : "")}",
        $"Sent: {Date}",
        $"To: {(displayEmailType ? string.Join("; ", Header.ToAddresses) : To)}",
        $"Cc: {(displayEmailType ? string.Join("; ", Header.CcAddresses) : Cc)}",
        $"Subject: {Subject}"
    };

    public string EmbedHtmlPrintHeader(string html, bool displayEmailType)
    {
        var block = $"<p>{string.Join("<br/>", PrintHeader(displayEmailType).Select(WebUtility.HtmlEncode))}</p><hr/>";
        int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        int at = body < 0 ? 0 : html.IndexOf('>', body) + 1;
        return html.Insert(at, block);
    }

    public void EmbedRtfPrintHeader(FlowDocument doc, bool displayEmailType)
    {
        var block = new Paragraph(new Run(string.Join(Environment.NewLine, PrintHeader(displayEmailType))));
        if (doc.Blocks.FirstBlock == null) doc.Blocks.Add(block);
        else doc.Blocks.InsertBefore(doc.Blocks.FirstBlock, block);
    }

    /// <summary>The header lines, a blank line, then the text (the html flag is not used for plain text).</summary>
    public string EmbedTextPrintHeader(string text, bool html, bool displayEmailType) =>
        string.Join(Environment.NewLine, PrintHeader(displayEmailType)) + Environment.NewLine + Environment.NewLine + text;

    /// <summary>Reads the inner MIME message of an S/MIME message into Body/BodyHtml/Attachments.</summary>
    public void ReadSignedOrEncryptedMessage(XstFile file)
    {
        var stream = new MemoryStream();
        file.SaveAttachment(stream, Attachments[0]);
        var data = stream.ToArray();
        MimeEntity entity;
        if (MessageClass.Equals("IPM.Note.SMIME.MultipartSigned", StringComparison.OrdinalIgnoreCase))
            entity = MimeEntity.Load(new MemoryStream(data));
        else
        {
            // Signed content, enveloped content, or one inside the other: unwrap while it is CMS.
            while (data.Length > 0 && data[0] == 0x30)
            {
                if (ContentInfo.GetContentType(data).Value == "1.2.840.113549.1.7.3")
                {
                    var enveloped = new EnvelopedCms();
                    enveloped.Decode(data);
                    enveloped.Decrypt();
                    data = enveloped.ContentInfo.Content;
                }
                else
                {
                    var signed = new SignedCms();
                    signed.Decode(data);
                    data = signed.ContentInfo.Content;
                }
            }
            entity = MimeEntity.Load(new MemoryStream(data));
        }
        if (entity is MultipartSigned multipartSigned) entity = multipartSigned[0];
        var mime = new MimeMessage { Body = entity };
        Body = mime.TextBody;
        BodyHtml = mime.HtmlBody;
        (IsBodyHtml, IsBodyRtf, IsBodyText) = (BodyHtml != null, false, BodyHtml == null && Body != null);
        Attachments.Clear();
        foreach (var part in mime.BodyParts.Where(x => x.IsAttachment || x is not TextPart))
        {
            var content = new MemoryStream();
            if (part is MimePart mimePart) mimePart.Content.DecodeTo(content);
            else if (part is MessagePart messagePart) messagePart.Message.WriteTo(content);
            var name = part is MessagePart m ? m.Message.Subject : ((MimePart)part).FileName;
            Attachments.Add(new Attachment
            {
                Owner = this, Content = content.ToArray(), FileName = name, DisplayName = name, Size = content.Length,
                IsFile = part is MimePart, IsEmail = part is MessagePart, ContentId = part.ContentId,
                MimeTag = part.ContentType.MimeType, IsInline = !part.IsAttachment
            });
        }
    }
}
