using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PSTReader.PST;

namespace PSTReader.Views;

/// <summary>
/// The state of one opened file: its folder tree, the selected folder and the current message.
/// </summary>
public class View : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public XstFile File { get; set; }
    public ObservableCollection<FolderView> RootFolderViews { get; } = new();
    public FolderView SelectedFolder { get; set; }
    public MessageView CurrentMessage { get; private set; }

    /// <summary>The current message's properties; empty when there is none.</summary>
    public IEnumerable<Property> CurrentProperties =>
        CurrentMessage?.Message.Properties ?? Enumerable.Empty<Property>();

    public bool IsBusy { get; set; }
    public bool DisplayPrintHeaders { get; set; }
    public bool DisplayEmailType { get; set; }

    public void Clear()
    {
        RootFolderViews.Clear();
        SelectedFolder = null;
        SetMessage(null);
    }

    /// <summary>Builds a FolderView for each subfolder of the root, each knowing the root view.</summary>
    public void UpdateFolderViews(Folder root, RootFolderView rootView)
    {
        RootFolderViews.Clear();
        foreach (var folder in root.Folders)
        {
            RootFolderViews.Add(new FolderView(folder, rootView));
        }
    }

    /// <summary>
    /// Makes the message current; the change is raised so the bound views show it. A view made for
    /// a message window has no File yet: it takes the message's, which the attachments need.
    /// </summary>
    public void SetMessage(MessageView message)
    {
        CurrentMessage = message;
        File ??= message?.Message.Folder?.XstFile;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMessage)));
    }
}
