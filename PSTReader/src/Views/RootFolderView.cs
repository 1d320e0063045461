/*
 * Presents the top of one opened file's folder tree as an IFolder that holds no messages of its
 * own, so its own counts are zero and it stays hidden. Its name comes from the file's Xst display
 * name and its tooltip from the file name. The totals are recomputed on every read by adding up
 * what each child FolderView reports. FolderViews must be assigned before either total is read,
 * because enumerating a null collection throws.
 */
using PSTReader.PST;

namespace PSTReader.Views;

public class RootFolderView : IFolder
{
    public RootFolderView RootView { get; set; }
    public Folder Folder { get; set; }
    public View View { get; set; }
    public XstFile File { get; set; }

    /// <summary>
    /// The root has no messages itself, so only the totals below carry numbers.
    /// </summary>
    public uint ContentCount => 0;
    public uint ContentUnreadCount => 0;
    /// <summary>
    /// Computed on each read and never cached, so it follows changes in the children as long as
    /// they report current totals.
    /// </summary>
    public uint TotalContentCount => CountContentCount(FolderViews);
    public uint TotalContentUnreadCount => CountContentUnreadCount(FolderViews);

    public System.Collections.ObjectModel.ObservableCollection<FolderView> FolderViews { get; set; }

    public System.Collections.ObjectModel.ObservableCollection<MessageView> MessageViews { get; set; }

    public System.Windows.Visibility Visibility => System.Windows.Visibility.Hidden;

    public string Tooltip => File.FileName;

    public RootFolderView(View view)
    {
        File = view.File;
        View = view;
    }

    public string Name
    {
        get
        {
            // Falls back to an empty string when no file or no Xst is loaded yet.
            if (File != null && File.Xst != null)
            {
                return File.Xst.DisplayName;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Visits only the direct children and adds each one's TotalContentCount. For example, children
    /// reporting 3 and 5 give 8, and an empty collection gives 0.
    /// </summary>
    private uint CountContentCount(System.Collections.ObjectModel.ObservableCollection<FolderView> views)
    {
        var count = 0u;
        foreach (var thisView in views)
        {
            count += thisView.TotalContentCount;
        }

        return count;
    }

    /// <summary>
    /// Works like the content total but adds the unread totals instead.
    /// </summary>
    private uint CountContentUnreadCount(System.Collections.ObjectModel.ObservableCollection<FolderView> views)
    {
        var count = 0u;
        foreach (var thisView in views)
        {
            count += thisView.TotalContentUnreadCount;
        }

        return count;
    }

    private uint CountChildContentCount(Folder child)
    {
        var count = 0u;
        if (child.Folders != null)
        {
            foreach (var folder in child.Folders)
            {
                if (folder != null)
                {
                    count += folder.ContentCount;
                    count += CountChildContentCount(folder);
                }
            }
        }

        return count;
    }

    private uint CountChildContentUnreadCount(Folder child)
    {
        var count = 0u;
        if (child.Folders != null)
        {
            foreach (var folder in child.Folders)
            {
                if (folder != null)
                {
                    count += folder.ContentUnreadCount;
                    count += CountChildContentUnreadCount(folder);
                }
            }
        }

        return count;
    }

    public void UpdateMessageViews()
    {
    }
}
