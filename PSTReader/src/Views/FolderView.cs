/*
 * Wraps a folder in a view that mirrors its whole subfolder tree, every node sharing one root
 * view. Totals add a folder's own counts to its subfolders' totals, recomputed on each read.
 * Message views stay empty until UpdateMessageViews runs.
 */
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
        // Building the collection enumerates this query at once, so the whole subtree is created
        // eagerly in the constructor.
        var folderViews = folder.Folders.Select(child => new FolderView(child, rootView));
        FolderViews = new ObservableCollection<FolderView>(folderViews);
    }

    public RootFolderView RootView { get; set; }
    public Folder Folder { get; set; }
    public string Name => Folder.Name;
    public uint ContentCount => Folder.ContentCount;
    public uint ContentUnreadCount => Folder.ContentUnreadCount;
    /// <summary>
    /// Recurses through TotalContentCount of each child. For example, 3 own items plus children
    /// totalling 2 and 4 gives 9.
    /// </summary>
    public uint TotalContentCount => ContentCount + CountContentCount(FolderViews);
    public uint TotalContentUnreadCount => ContentUnreadCount + CountContentUnreadCount(FolderViews);
    public ObservableCollection<FolderView> FolderViews { get; set; }
    public ObservableCollection<MessageView> MessageViews { get; set; } = new();

    /// <summary>The tree shows a folder's counts; the root's are hidden.</summary>
    public System.Windows.Visibility Visibility => System.Windows.Visibility.Visible;

    private uint CountContentCount(ObservableCollection<FolderView> views)
    {
        var count = 0u;
        foreach (var thisView in views)
        {
            count += thisView.TotalContentCount;
        }

        return count;
    }

    private uint CountContentUnreadCount(ObservableCollection<FolderView> views)
    {
        var count = 0u;
        foreach (var thisView in views)
        {
            count += thisView.TotalContentUnreadCount;
        }

        return count;
    }

    public void UpdateMessageViews()
    {
        var messageViews = Folder.Messages.Select(message => new MessageView(message));
        // A new collection is assigned rather than refilled, so any holder of the previous
        // instance keeps the old list.
        MessageViews = new ObservableCollection<MessageView>(messageViews);
    }
}
