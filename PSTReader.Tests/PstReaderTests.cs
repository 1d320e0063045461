/*
 * Tests the PST reader end to end. Each test builds a small store from a PstSpec with the test
 * writer, writes it to a temporary file through WriteTempPst and opens it with XstFile. OpenInbox
 * keeps the order the reader needs: store properties, then the folder tree, then the messages of
 * one folder, and ReadMessageDetails must run before bodies, recipients or attachments are read.
 * Store builds a fixed tree: a text message with a multi-block attachment and an embedded message,
 * an HTML message in code page 1252, an RTF message, and an empty search folder. The theories
 * repeat the checks across every format, encoding and compression, and under small page and block
 * limits.
 */
using System.Security.Cryptography.Pkcs;
using System.Text;
using MimeKit;
using PSTReader.PST;
using Xunit;

namespace PSTReader.Tests;

public class PstReaderTests : TempFileTests
{
    // 20000 bytes: more than one data block, so the attachment is stored through an XBLOCK.
    static readonly byte[] Big = Enumerable.Range(0, 20000).Select(i => (byte)(i * 31 >> 3)).ToArray();
    const string RtfText = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\pard Hello RTF, hello RTF world\par}";
    /// <summary>
    /// The writer stores the UTC time and the reader is expected to give local time, so the
    /// expected value is converted with ToLocalTime.
    /// </summary>
    static readonly DateTime Delivered = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToLocalTime();

    static TestMessage Mail(string subject, params TestAttachment[] attachments)
    {
        // Two To recipients and one Cc. The last To recipient has an email text that is not an
        // address, which the tests expect in Recipients but not among the header addresses.
        var message = new TestMessage
        {
            Subject = subject,
            SenderName = "Alice",
            SenderEmail = "alice@example.com",
            Body = "Text of " + subject,
            Read = true,
            Recipients =
            {
                new() { Name = "Bob", Email = "bob@example.com" },
                new() { Type = 2, Name = "Carol", Email = "carol@example.com" },
                new() { Name = "Nobody", Email = "no address" }
            }
        };
        message.Attachments.AddRange(attachments);
        return message;
    }

    // Root > Top > Inbox (Text, RE: Html, Rtf) > Sub, and Top > Search (a search folder).
    static PstSpec Store(PstFormat format = PstFormat.Unicode, PstCrypt crypt = PstCrypt.Permute)
    {
        // Big is larger than one data block, so the first attachment needs an XBLOCK, and the
        // second is stored as a message in a subnode rather than as bytes.
        var text = Mail("Text",
            new TestAttachment { FileName = "big.bin", Data = Big },
            new TestAttachment { DisplayName = "Inner", Embedded = Mail("Inner") });
        text.TransportHeaders = "Received: from test";
        text.Importance = 2;
        var html = Mail("Html");
        html.SubjectPrefix = "RE: ";
        html.Html = Encoding.Latin1.GetBytes("<p>caf\u00e9 \u0080</p>");   // 0x80 is the euro sign in code page 1252
        html.InternetCodepage = 1252;
        html.Read = false;
        var rtf = Mail("Rtf");
        rtf.Recipients.RemoveAt(1);                                      // no Cc: that cell of its row is missing
        rtf.Rtf = RtfText;
        rtf.Html = Encoding.ASCII.GetBytes("<p>x</p>");
        // NativeBody 2 marks the body as RTF, so with HTML present too the reader is expected to
        // pick RTF.
        rtf.NativeBody = 2;
        var inbox = new TestFolder
        {
            Name = "Inbox",
            Messages = { text, html, rtf },
            Folders = { new() { Name = "Sub" } }
        };
        var search = new TestFolder { Name = "Search", IsSearchFolder = true };
        return new PstSpec
        {
            Format = format,
            Crypt = crypt,
            Root = { Folders = { new() { Name = "Top", Folders = { inbox, search } } } }
        };
    }

    (XstFile File, Folder Inbox) OpenInbox(PstSpec spec)
    {
        // The tree under the root is Top, then Inbox and Search, as Store builds it, so
        // Folders[0].Folders[0] is the Inbox.
        var file = new XstFile(WriteTempPst(spec));
        file.ReadXstProperties();
        var inbox = file.ReadFolderTree().Folders[0].Folders[0];
        file.ReadMessages(inbox);
        return (file, inbox);
    }

    static byte[] Save(XstFile file, PSTReader.PST.Attachment a)
    {
        // The stream overload of SaveAttachment lets the tests compare bytes without a file.
        var stream = new MemoryStream();
        file.SaveAttachment(stream, a);
        return stream.ToArray();
    }

    [Fact]
    public void Open_ReadsStoreNameAndFolderTreeWithCounts()
    {
        var file = new XstFile(WriteTempPst(Store()));
        var xst = file.ReadXstProperties();
        var root = file.ReadFolderTree();

        // The spec leaves PasswordHash at 0, so no password property is written and the reader
        // must report 0.
        Assert.Equal(("Test Store", 0u), (xst.DisplayName, xst.PasswordHash));
        Assert.Same(xst, file.Xst);
        var top = Assert.Single(root.Folders);
        Assert.Equal(new[] { "Inbox", "Search" }, top.Folders.Select(f => f.Name));
        // Three messages, one of them unread: the HTML message is the only one with Read false.
        Assert.Equal((3u, 1u), (top.Folders[0].ContentCount, top.Folders[0].ContentUnreadCount));
        Assert.Equal("Sub", Assert.Single(top.Folders[0].Folders).Name);
        Assert.Same(file, top.Folders[0].XstFile);
    }

    [Fact]
    public void NotAPst_GivesNoNameNoHashAndNoTree()
    {
        var path = DeleteAfterTest(Path.GetTempFileName());
        // Plain text gives the reader no header to find. It must still return properties, with no
        // name and hash 0, and a null tree, without throwing.
        File.WriteAllText(path, "This is not a personal folders file, just some text of a fair length.");
        var file = new XstFile(path);

        var xst = file.ReadXstProperties();

        Assert.Equal((null, 0u), (xst.DisplayName, xst.PasswordHash));
        Assert.NotNull(file.Xst);
        Assert.Null(file.ReadFolderTree());
    }

    [Fact]
    public void PasswordHash_IsTheCrcOfThePassword()
    {
        var spec = Store();
        spec.PasswordHash = 0xED604946;   // [MS-PST] CRC-32 of "secret", start 0, no inversion
        var file = new XstFile(WriteTempPst(spec));

        // The writer stores the constant from the spec, and the test checks that the reader
        // returns it and that CRC32.ComputeCRC of the password bytes gives the same value.
        Assert.Equal(file.ReadXstProperties().PasswordHash, CRC32.ComputeCRC(0, Encoding.ASCII.GetBytes("secret")));
    }

    [Fact]
    public void Browse_ListsMessagesOnceAndSearchFoldersEmpty()
    {
        var (file, inbox) = OpenInbox(Store());
        // OpenInbox already read this folder once; a second ReadMessages must not add the messages
        // again, so the count stays three.
        file.ReadMessages(inbox);
        var search = file.ReadFolderTree().Folders[0].Folders[1];
        file.ReadMessages(search);

        Assert.Equal(new[] { "Text", "RE: Html", "Rtf" }, inbox.Messages.Select(m => m.Subject));
        var first = inbox.Messages[0];
        // To holds the names of both To recipients, the one without an address too, since
        // DisplayTo is built from names. The RTF message has no Cc recipient, so its Cc cell is
        // absent and Cc is null.
        Assert.Equal(("Alice", "Bob; Nobody", "Carol", Delivered), (first.From, first.To, first.Cc, first.Date.Value));
        Assert.Equal((MessageImportance.High, true), (first.Importance, first.HasAttachment));
        Assert.Same(inbox, first.Folder);
        Assert.Equal((false, null), (inbox.Messages[1].HasAttachment, inbox.Messages[2].Cc));
        Assert.Empty(search.Messages);
    }

    [Fact]
    public void ReadDetails_ReadsBodiesRecipientsAddressesAndProperties()
    {
        var (file, inbox) = OpenInbox(Store());
        var text = inbox.Messages[0];
        var html = inbox.Messages[1];
        var rtf = inbox.Messages[2];
        // The text message is read twice: a second read must give the same details.
        foreach (var message in inbox.Messages.Append(text))
        {
            // Details are read for all three messages, then once more for the text message, whose
            // results must match the first read.
            file.ReadMessageDetails(message);
        }

        Assert.Equal((true, true, false, false, "Text of Text"),
            (text.IsDetailRead, text.IsBodyText, text.IsBodyHtml, text.IsBodyRtf, text.Body));
        // The sender comes first as Originator, then the recipients in table order.
        var recipients = new[]
        {
            (RecipientType.Originator, "Alice", "alice@example.com"),
            (RecipientType.To, "Bob", "bob@example.com"),
            (RecipientType.Cc, "Carol", "carol@example.com"),
            (RecipientType.To, "Nobody", "no address")
        };
        Assert.Equal(recipients, text.Recipients.Select(r => (r.RecipientType, r.DisplayName, r.Address)));
        Assert.Equal(("alice@example.com", "Alice"),
            (text.Header.FromAddress.Address, text.Header.FromAddress.DisplayName));
        // Only the To recipient with a real address reaches ToAddresses; the one whose email is
        // "no address" is left out.
        Assert.Equal(new[] { "bob@example.com" }, text.Header.ToAddresses.Select(a => a.Address));
        Assert.Equal(new[] { "carol@example.com" }, text.Header.CcAddresses.Select(a => a.Address));
        Assert.Equal(new[] { ("big.bin", true, false), ("Inner", false, true) },
            text.Attachments.Select(a => (a.FileName, a.IsFile, a.IsEmail)));
        var properties = text.Properties.ToDictionary(x => x.CsvId, x => (object)x.Value);
        // "007d" is the id of PidTagTransportMessageHeaders, the property the writer fills from
        // TransportHeaders.
        Assert.Equal("Received: from test", properties["007d"]);

        // The HTML bytes are decoded with code page 1252, so byte 0x80 has to come back as U+20AC.
        Assert.Equal((true, false, "<p>caf\u00e9 \u20ac</p>"), (html.IsBodyHtml, html.IsBodyRtf, html.BodyHtml));
        // HTML is present too, but PidTagNativeBody says RTF.
        Assert.Equal((true, false), (rtf.IsBodyRtf, rtf.IsBodyHtml));
        // The writer compressed the RTF with LZFu, so this checks that decompression gives back
        // the exact source text.
        Assert.Equal(RtfText, Encoding.ASCII.GetString(rtf.BodyRtf));
    }

    [Fact]
    public void SaveAttachment_WritesTheBytesAndSetsTheTime()
    {
        var (file, inbox) = OpenInbox(Store());
        file.ReadMessageDetails(inbox.Messages[0]);
        var big = inbox.Messages[0].Attachments[0];
        var path = DeleteAfterTest(Path.GetTempFileName());
        // A fixed local time that differs from now shows that SaveAttachment sets the file's last
        // write time.
        var time = new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Local);

        file.SaveAttachment(path, time, big);

        // Both overloads, to a stream and to a path, must give the same 20000 bytes.
        Assert.Equal(Big, Save(file, big));
        Assert.Equal(Big, File.ReadAllBytes(path));
        Assert.Equal(time, File.GetLastWriteTime(path));
    }

    [Fact]
    public void EmlExport_WritesSubjectAddressesBodyAndAttachments()
    {
        var (file, inbox) = OpenInbox(Store());
        var text = inbox.Messages[0];
        file.ReadMessageDetails(text);
        var path = DeleteAfterTest(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml"));

        // ConvertFromMessage returns the path it wrote to, which here is the path it was given.
        Assert.Equal(path, EML.ConvertFromMessage(path, text));

        var eml = MimeMessage.Load(path);
        Assert.Equal(("Text", "alice@example.com", "bob@example.com"),
            (eml.Subject, eml.From.Mailboxes.Single().Address, eml.To.Mailboxes.Single().Address));
        Assert.Equal("Text of Text", eml.TextBody.Trim());
        var parts = eml.Attachments.OfType<MimePart>().ToList();
        // The embedded message becomes an attachment named from its display name plus ".msg", and
        // its content has to parse as a MIME message.
        Assert.Equal(new[] { "big.bin", "Inner.msg" }, parts.Select(p => p.FileName));
        var content = new MemoryStream();
        parts[0].Content.DecodeTo(content);
        Assert.Equal(Big, content.ToArray());
        var inner = new MemoryStream();
        parts[1].Content.DecodeTo(inner);
        inner.Position = 0;
        Assert.Equal("Inner", MimeMessage.Load(inner).Subject);   // the attached message, read from its subnode
    }

    [Fact]
    public void SignedMessage_GivesTheInnerBodyAndAttachments()
    {
        var mime = "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
            "--b\r\nContent-Type: text/plain\r\n\r\nSigned hello\r\n" +
            "--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"a.bin\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nAQID\r\n--b--\r\n";
        var cms = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes(mime)));
        // A NoSignature signer gives signed data without a real signature, which is enough for the
        // reader to unwrap the inner MIME.
        cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.NoSignature));
        var signed = Mail("Signed", new TestAttachment { FileName = "smime.p7m", Data = cms.Encode() });
        // With the S/MIME class and no body, the reader has to take body and attachments from the
        // smime.p7m attachment.
        signed.MessageClass = "IPM.Note.SMIME";
        signed.Body = null;
        var spec = Store();
        spec.Root.Folders[0].Folders[0].Messages.Add(signed);
        var (file, inbox) = OpenInbox(spec);
        // Index 3: the signed message was added after the three messages Store puts in the Inbox.
        var message = inbox.Messages[3];
        file.ReadMessageDetails(message);

        Assert.True(message.IsEncryptedOrSigned);
        // After unwrapping, the text body and the single attachment come from the inner MIME, and
        // the attachment's base64 part must save as the bytes 1, 2, 3.
        message.ReadSignedOrEncryptedMessage(file);

        Assert.Equal((true, "Signed hello"), (message.IsBodyText, message.Body.Trim()));
        var attachment = Assert.Single(message.Attachments);
        Assert.Equal("a.bin", attachment.FileName);
        Assert.Equal(new byte[] { 1, 2, 3 }, Save(file, attachment));
    }

    /// <summary>
    /// The three rows cover every format and every encoding once. Zlib is on only for Unicode4K,
    /// the only format in which the writer compresses.
    /// </summary>
    [Theory]
    [InlineData(PstFormat.Ansi, PstCrypt.Cyclic, false)]
    [InlineData(PstFormat.Unicode, PstCrypt.None, false)]
    [InlineData(PstFormat.Unicode4K, PstCrypt.Permute, true)]
    public void Formats_ReadEveryFormatEncodingAndCompression(PstFormat format, PstCrypt crypt, bool zlib)
    {
        var spec = Store(format, crypt);
        spec.Zlib = zlib;
        var (file, inbox) = OpenInbox(spec);
        var text = inbox.Messages[0];
        file.ReadMessageDetails(text);
        file.ReadMessageDetails(inbox.Messages[1]);

        Assert.Equal(("Test Store", "RE: Html", "Text of Text"),
            (file.Xst.DisplayName, inbox.Messages[1].Subject, text.Body));
        Assert.Equal("<p>caf\u00e9 \u20ac</p>", inbox.Messages[1].BodyHtml);
        // The 20000-byte attachment spans several blocks, so this checks that blocks are joined
        // after they are decoded and, in 4K files, inflated.
        Assert.Equal(Big, Save(file, text.Attachments[0]));
    }

    [Theory]
    [InlineData(PstFormat.Ansi)]
    [InlineData(PstFormat.Unicode4K)]
    public void Structures_ReadMultiLevelTreesHeapsAndRowBlocks(PstFormat format)
    {
        var spec = Store(format);
        // Small pages and blocks: B-trees with index levels, XXBLOCKs, heaps over many pages,
        // row matrices over several blocks, SIBLOCK subnode trees and BTHs with index levels.
        spec.BTreeLeafMax = 3;
        // Big then takes ceil(20000 / 256) = 79 blocks. An XBLOCK holds (256 − 8) / 4 = 62 BIDs in
        // ANSI and 31 in Unicode4K, so both need an XXBLOCK.
        spec.BlockMax = 256;
        spec.SubnodeLeafMax = 2;
        spec.BthLeafMax = 4;
        var inboxSpec = spec.Root.Folders[0].Folders[0];
        // Thirty more messages overflow the small limits, so the contents table gets several row
        // blocks and the node B-tree gets index levels.
        inboxSpec.Messages.AddRange(Enumerable.Range(0, 30).Select(i => Mail("More " + i)));
        var (file, inbox) = OpenInbox(spec);
        var text = inbox.Messages[0];
        file.ReadMessageDetails(text);

        // All 33 subjects have to come back in spec order, each with its prefix joined on.
        Assert.Equal(inboxSpec.Messages.Select(m => m.SubjectPrefix + m.Subject),
            inbox.Messages.Select(m => m.Subject));
        var headers = (string)text.Properties.Single(p => p.CsvId == "007d").Value;
        Assert.Equal(("Text of Text", 4, "Received: from test"), (text.Body, text.Recipients.Count, headers));
        Assert.Equal(Big, Save(file, text.Attachments[0]));
        // The embedded message, saved from a subnode reached through a SIBLOCK, must still parse
        // as MIME with its subject.
        Assert.Equal("Inner", MimeMessage.Load(new MemoryStream(Save(file, text.Attachments[1]))).Subject);
    }
}
