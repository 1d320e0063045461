/*
 * Tests the view layer over a PST that PstWriter builds from a spec and that the TempFileTests
 * base deletes when each test ends. Open writes the file and builds the folder tree. Read also
 * puts one message in an Inbox, lists the folder's messages and loads that message's details. The
 * tests check folder counts, list columns, handing a message to a window's view, and which
 * attachments count as visible.
 */
using PSTReader.PST;
using PSTReader.Views;
using Xunit;

namespace PSTReader.Tests;

public class ViewTests : TempFileTests
{
    // Opens the file as MainWindow.LoadXstFile does.
    (View View, RootFolderView Root) Open(params TestFolder[] folders)
    {
        // The given folders become the store root's top-level folders.
        var spec = new PstSpec();
        spec.Root.Folders.AddRange(folders);
        var view = new View { File = new XstFile(WriteTempPst(spec)) };
        // The root view is made before the tree is read because UpdateFolderViews takes it, and
        // the folder views built there point back to it, as the first test's last check expects.
        var root = new RootFolderView(view);
        view.File.ReadXstProperties();
        view.UpdateFolderViews(view.File.ReadFolderTree(), root);
        // The root's own list can only be filled after UpdateFolderViews has built
        // RootFolderViews.
        root.FolderViews = view.RootFolderViews;
        return (view, root);
    }

    // One message in an Inbox, read as MainWindow does when the folder, then the message, is selected.
    MessageView Read(params TestAttachment[] attachments)
    {
        var message = new TestMessage
        {
            Subject = "Hello",
            SenderName = "Alice",
            SenderEmail = "alice@example.com",
            Importance = 2,
            TransportHeaders = "Received: from test",
            Recipients = { new() { Name = "Bob", Email = "bob@example.com" } },
            Attachments = attachments.ToList()
        };
        var inbox = Open(new TestFolder { Name = "Inbox", Messages = { message } }).View.RootFolderViews[0];
        // The folder's messages are read first, then their views are built, and then only the
        // first message's details are loaded.
        inbox.RootView.File.ReadMessages(inbox.Folder);
        inbox.UpdateMessageViews();
        inbox.RootView.File.ReadMessageDetails(inbox.MessageViews[0].Message);
        return inbox.MessageViews[0];
    }

    [Fact]
    public void UpdateFolderViews_BuildsTheTreeWithCountsAndRootView()
    {
        var sub = new TestFolder { Name = "Sub", Messages = { new() } };
        var (view, root) = Open(
            new TestFolder { Name = "Inbox", Messages = { new() { Read = true }, new() }, Folders = { sub } },
            new TestFolder { Name = "Sent" });

        var inbox = view.RootFolderViews[0];
        Assert.Equal(new[] { "Inbox", "Sent" }, view.RootFolderViews.Select(f => f.Name));
        Assert.Equal("Sub", inbox.FolderViews.Single().Name);
        // Inbox holds two messages, one of them read, so its counts are 2 and 1. Adding Sub's
        // single unread message gives totals of 3 and 2. The root shows the same totals because
        // Sent is empty.
        Assert.Equal((2u, 1u, 3u, 2u),
            (inbox.ContentCount, inbox.ContentUnreadCount, inbox.TotalContentCount, inbox.TotalContentUnreadCount));
        Assert.Equal((3u, 2u), (root.TotalContentCount, root.TotalContentUnreadCount));
        Assert.Same(root, inbox.FolderViews[0].RootView);
    }

    [Fact]
    public void UpdateMessageViews_GivesTheListColumns()
    {
        var mv = Read(new TestAttachment { FileName = "a.txt" });

        Assert.Equal(("Hello", "Alice", "Bob", "Inbox"), (mv.Subject, mv.From, mv.To, mv.Folder));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToLocalTime(), mv.Date);
        // Importance 2 maps to High, which the list marks with "!", and the one attachment sets
        // HasAttachment.
        Assert.Equal((MessageImportance.High, "!", true), (mv.Importance, mv.P, mv.HasAttachment));
    }

    [Fact]
    public void SetMessage_RaisesTheChangeAndTakesTheMessagesFile()
    {
        var mv = Read();
        var window = new View();    // a message window's view, which has no File
        var changed = new List<string>();
        window.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        window.SetMessage(new MessageView(mv.Message));

        Assert.Contains(nameof(View.CurrentMessage), changed);
        // CsvId 007d is the transport message headers property, so the headers read with the
        // message must reach the window's property list.
        Assert.Equal("Received: from test", (string)window.CurrentProperties.Single(p => p.CsvId == "007d").Value);
        Assert.Same(mv.Message.Folder.XstFile, window.File);
        Assert.Equal(new[] { "Bob" }, window.CurrentMessage.ToRecipients.Select(r => r.DisplayName));
    }

    [Fact]
    public void SortAndSaveAttachments_LeavesOutHiddenAndInlineOnes()
    {
        // One of the three is hidden and one has attach flag 4, which marks it inline, so only the
        // first should stay visible.
        var mv = Read(
            new() { FileName = "a.txt" },
            new() { FileName = "h.txt", Hidden = true },
            new() { FileName = "i.png", Flags = 4 });
        var changed = new List<string>();
        mv.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        mv.SortAndSaveAttachments(mv.Message.Attachments);
        Assert.Equal(new[] { "a.txt" }, mv.VisibleAttachments.Select(a => a.FileName));

        mv.Message.Attachments[0].IsInline = true;    // as Message.EmbedAttachments marks what the HTML shows
        mv.SortAndSaveAttachments(null);
        Assert.Empty(mv.VisibleAttachments);
        // Each call raises one VisibleAttachments change, including the second call, which passes
        // null.
        Assert.Equal(2, changed.Count(n => n == nameof(MessageView.VisibleAttachments)));
    }
}
