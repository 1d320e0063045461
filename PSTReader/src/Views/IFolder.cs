/*
 * Contract a folder view exposes: the wrapped Folder, its root view, a name, unread and total
 * counts, and child folder and message collections.
 */
using PSTReader.PST;
using System.Collections.ObjectModel;

namespace PSTReader.Views;

public interface IFolder {
    public RootFolderView RootView { get; set; }
    public Folder Folder { get; set; }
    public string Name { get; }
    public uint ContentUnreadCount { get; }
    public uint ContentCount { get; }
    public uint TotalContentCount { get; }
    public uint TotalContentUnreadCount { get; }
    /// <summary>
    /// ObservableCollection raises change notifications whenever items are added to or removed from
    /// these collections.
    /// </summary>
    public ObservableCollection<FolderView> FolderViews { get; set; }
    public ObservableCollection<MessageView> MessageViews { get; set; }
    public void UpdateMessageViews();
}
