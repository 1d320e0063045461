using System.Collections.ObjectModel;
using System.Linq;
using PSTReader.PST;

namespace PSTReader.Views;

/// <summary>A folder of the tree, with its subfolders and the views of its messages.</summary>
public class FolderView : IFolder
{
    public FolderView(Folder folder, RootFolderView rootView)
    {
        Folder = folder;
        RootView = rootView;
        FolderViews = new ObservableCollection<FolderView>(folder.Folders.Select(f => new FolderView(f, rootView)));
    }

    public RootFolderView RootView { get; set; }
    public Folder Folder { get; set; }
    public string Name => Folder.Name;
    public uint ContentCount => Folder.ContentCount;
    public uint ContentUnreadCount => Folder.ContentUnreadCount;
    public uint TotalContentCount => FolderViews.Aggregate(ContentCount, (n, f) => n + f.TotalContentCount);
    public uint TotalContentUnreadCount => FolderViews.Aggregate(ContentUnreadCount, (n, f) => n + f.TotalContentUnreadCount);
    public ObservableCollection<FolderView> FolderViews { get; set; }
    public ObservableCollection<MessageView> MessageViews { get; set; } = new();

    /// <summary>The tree shows a folder's counts; the root's are hidden.</summary>
    public System.Windows.Visibility Visibility => System.Windows.Visibility.Visible;

    public void UpdateMessageViews()
    {
        MessageViews = new ObservableCollection<MessageView>(Folder.Messages.Select(m => new MessageView(m)));
    }
}
