/*
 * Holds one message's list columns, bodies, recipients and attachments, and renders them for
 * display and printing. Fill sets the columns from a decoded property set. The body getters turn
 * the plain body into escaped HTML, or load the decompressed RTF into a WPF FlowDocument.
 * EmbedAttachments and ReadSignedOrEncryptedMessage read attachment bytes through
 * XstFile.SaveAttachment, so Attachments must already be filled. The three print-header methods
 * share PrintHeader's five lines and differ only in where they put them.
 */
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

/// <summary>
/// Parsed addresses, used by PrintHeader in place of the display strings when displayEmailType is
/// set.
/// </summary>
public class MessageHeader
{
    public MailAddress FromAddress { get; set; }
    public List<MailAddress> ToAddresses { get; } = new();
    public List<MailAddress> CcAddresses { get; } = new();
}

public class Message
{
    private const int MessageFlagHasAttachment = 0x10;             // mfHasAttach of PidTagMessageFlags
    private const string OidEnvelopedData = "1.2.840.113549.1.7.3"; // CMS enveloped (encrypted) content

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
    /// <summary>
    /// A null class gives false; the prefix match also covers the MultipartSigned class.
    /// </summary>
    public bool IsEncryptedOrSigned =>
        MessageClass?.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase) == true;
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
    internal void Fill(PropSet properties)
    {
        // A subject with a prefix ("RE: ") starts with 0x01 and the prefix length plus one.
        var subject = properties.Str(PidTagSubject);
        if (subject?.Length >= 2 && subject[0] == '\u0001')
        {
            subject = subject[2..];
        }

        Subject = subject;
        From = properties.Str(PidTagSenderName) ?? properties.Str(PidTagSentRepresentingName);
        To = properties.Str(PidTagDisplayTo);
        Cc = properties.Str(PidTagDisplayCc);
        // Delivery time wins over submit time; both come back as UTC, so the result is shifted to
        // local time, and stays null when neither is set.
        var time = properties.Time(PidTagMessageDeliveryTime) ?? properties.Time(PidTagClientSubmitTime);
        Date = time?.ToLocalTime();
        Size = properties.Int(PidTagMessageSize);
        // A missing importance counts as 1; an absent size or flags value counts as 0.
        Importance = (MessageImportance)properties.Int(PidTagImportance, 1);
        // For example, flags 0x11 include the 0x10 bit, so HasAttachment is true.
        HasAttachment = (properties.Int(PidTagMessageFlags) & MessageFlagHasAttachment) != 0;
        MessageClass = properties.Str(PidTagMessageClass);
    }

    public string GetBodyAsHtmlString()
    {
        if (IsBodyHtml)
        {
            return BodyHtml;
        }

        // The text is escaped, so characters such as '<' in it show literally inside the pre
        // block.
        return $"<html><body><pre>{WebUtility.HtmlEncode(Body)}</pre></body></html>";
    }

    public FlowDocument GetBodyAsFlowDocument()
    {
        var document = new FlowDocument();
        // Without RTF the document is returned empty.
        if (BodyRtf != null)
        {
            var content = new TextRange(document.ContentStart, document.ContentEnd);
            content.Load(new MemoryStream(BodyRtf), DataFormats.Rtf);
        }

        return document;
    }

    /// <summary>Replaces each cid: reference to an attachment by a data: URI of its content.</summary>
    public string EmbedAttachments(string html, XstFile file)
    {
        // Only attachments with a content ID that the HTML references are read. For ContentId
        // "img1", every "cid:img1" in any case becomes "data:<mime>;base64,...". The attachment is
        // then marked inline.
        foreach (var attachment in Attachments)
        {
            if (attachment.ContentId == null)
            {
                continue;
            }

            string reference = "cid:" + attachment.ContentId;
            if (!html.Contains(reference, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = new MemoryStream();
            file.SaveAttachment(content, attachment);
            string mimeType = attachment.MimeTag ?? "application/octet-stream";
            string dataUri = $"data:{mimeType};base64,{Convert.ToBase64String(content.ToArray())}";
            html = html.Replace(reference, dataUri, StringComparison.OrdinalIgnoreCase);
            attachment.IsInline = true;
        }

        return html;
    }

    /// <summary>From, Sent, To, Cc and Subject lines; addresses shown when displayEmailType is set.</summary>
    private string[] PrintHeader(bool displayEmailType)
    {
        string from = From;
        string to = To;
        string cc = Cc;
        // Without displayEmailType, the display strings are shown as stored. With it, To and Cc
        // come only from the address lists, so empty lists give empty lines.
        if (displayEmailType)
        {
            if (Header.FromAddress != null)
            {
                from += $" <{Header.FromAddress.Address}>";
            }

            to = string.Join("; ", Header.ToAddresses);
            cc = string.Join("; ", Header.CcAddresses);
        }

        return new[]
        {
            $"From: {from}",
            $"Sent: {Date}",
            $"To: {to}",
            $"Cc: {cc}",
            $"Subject: {Subject}"
        };
    }

    public string EmbedHtmlPrintHeader(string html, bool displayEmailType)
    {
        // Each line is escaped before the lines are joined with <br/>.
        var lines = PrintHeader(displayEmailType).Select(WebUtility.HtmlEncode);
        var block = $"<p>{string.Join("<br/>", lines)}</p><hr/>";
        // The block goes after the <body> tag, or first when there is none.
        int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        int insertAt = 0;
        if (body >= 0)
        {
            // For "<body class=x>Hi" the block lands just before "Hi". When no '>' follows,
            // IndexOf gives -1, so insertAt is 0.
            insertAt = html.IndexOf('>', body) + 1;
        }

        return html.Insert(insertAt, block);
    }

    public void EmbedRtfPrintHeader(FlowDocument document, bool displayEmailType)
    {
        var block = new Paragraph(new Run(string.Join(Environment.NewLine, PrintHeader(displayEmailType))));
        // InsertBefore needs an existing block, so an empty document gets the header through Add.
        if (document.Blocks.FirstBlock == null)
        {
            document.Blocks.Add(block);
        }
        else
        {
            document.Blocks.InsertBefore(document.Blocks.FirstBlock, block);
        }
    }

    /// <summary>The header lines, a blank line, then the text (the html flag is not used for plain text).</summary>
    public string EmbedTextPrintHeader(string text, bool html, bool displayEmailType)
    {
        string header = string.Join(Environment.NewLine, PrintHeader(displayEmailType));
        return header + Environment.NewLine + Environment.NewLine + text;
    }

    /// <summary>Reads the inner MIME message of an S/MIME message into Body/BodyHtml/Attachments.</summary>
    public void ReadSignedOrEncryptedMessage(XstFile file)
    {
        var stream = new MemoryStream();
        // The first attachment holds the S/MIME payload; at least one attachment and a non-null
        // MessageClass are needed.
        file.SaveAttachment(stream, Attachments[0]);
        var data = stream.ToArray();
        MimeEntity entity;
        if (MessageClass.Equals("IPM.Note.SMIME.MultipartSigned", StringComparison.OrdinalIgnoreCase))
        {
            // A multipart-signed payload is already MIME text, so it is parsed directly.
            entity = MimeEntity.Load(new MemoryStream(data));
        }
        else
        {
            // Signed content, enveloped content, or one inside the other: unwrap while it is CMS.
            while (data.Length > 0 && data[0] == 0x30)
            {
                if (ContentInfo.GetContentType(data).Value == OidEnvelopedData)
                {
                    var enveloped = new EnvelopedCms();
                    enveloped.Decode(data);
                    // Decrypt without arguments looks for the recipient's certificate and key in
                    // the certificate stores.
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

        if (entity is MultipartSigned multipartSigned)
        {
            // Part 0 of multipart/signed is the signed content; the signature part is dropped.
            entity = multipartSigned[0];
        }

        // Wrapping the entity in a MimeMessage gives access to TextBody, HtmlBody and BodyParts.
        var mime = new MimeMessage { Body = entity };
        Body = mime.TextBody;
        BodyHtml = mime.HtmlBody;
        // HTML wins. The text flag is set only when there is text but no HTML.
        IsBodyHtml = BodyHtml != null;
        IsBodyRtf = false;
        IsBodyText = BodyHtml == null && Body != null;
        // The payload attachment is replaced by the inner message's parts.
        Attachments.Clear();
        // Parts marked as attachments, and inline non-text parts such as images, are kept. Inline
        // text bodies are left out.
        foreach (var part in mime.BodyParts.Where(part => part.IsAttachment || part is not TextPart))
        {
            var content = new MemoryStream();
            string name;
            if (part is MessagePart messagePart)
            {
                // An attached message is written out whole and named by its subject.
                messagePart.Message.WriteTo(content);
                name = messagePart.Message.Subject;
            }
            else
            {
                // BodyParts yields no multiparts, so a part that is not a MessagePart is a
                // MimePart. DecodeTo undoes its transfer encoding, such as base64.
                var mimePart = (MimePart)part;
                mimePart.Content.DecodeTo(content);
                name = mimePart.FileName;
            }

            Attachments.Add(new Attachment
            {
                Owner = this,
                Content = content.ToArray(),
                FileName = name,
                DisplayName = name,
                Size = content.Length,
                IsFile = part is MimePart,
                IsEmail = part is MessagePart,
                ContentId = part.ContentId,
                MimeTag = part.ContentType.MimeType,
                IsInline = !part.IsAttachment
            });
        }
    }
}
