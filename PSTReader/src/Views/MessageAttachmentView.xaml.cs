using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PSTReader.Properties;
using PSTReader.PST;
using PSTReader.Tools;

namespace PSTReader.Views;

/// <summary>
///     Interaction logic for MessageAttachmentView.xaml
/// </summary>
public partial class MessageAttachmentView : UserControl
{
    /// <summary> The property for the <see cref="View" /> of this control</summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View",
        typeof(View),
        typeof(MessageAttachmentView),
        new FrameworkPropertyMetadata(OnViewChanged));

    /// <summary>
    /// Every temporary file this control writes is recorded here; FileFolder.ClearTempFiles deletes
    /// them when the main window closes.
    /// </summary>
    private readonly List<string> tempFileNames = new();

    /// <summary>
    /// Static, so every instance shares it; it maps each launched viewer process to the temporary
    /// file it opened, which is deleted once that process exits.
    /// </summary>
    private static readonly Dictionary<Process, string> dicProcess = new();

    /// <summary>Constructs a new instance of the <see cref="MessageAttachmentView" /> class. </summary>
    public MessageAttachmentView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Makes the assigned View the data context, so bindings in the XAML resolve against it.
    /// </summary>
    private static void OnViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        (obj as MessageAttachmentView).DataContext = (obj as MessageAttachmentView).View;
    }

    /// <summary>Gets the view-level object.</summary>
    public View View
    {
        get => (View)GetValue(ViewProperty);
        set => SetValue(ViewProperty, value);
    }

    /// <summary>
    ///     Gets the current message.
    /// </summary>
    public MessageView CurrentMessage => View.CurrentMessage;

    /// <summary>
    ///     Saves an attachment to temp file.
    /// </summary>
    /// <param name="a">The attachment.</param>
    /// <returns>The name of the temporary file</returns>
    private string SaveAttachmentToTemporaryFile(Attachment a)
    {
        // A null attachment gives null, the same result as a failed save, so callers need only one
        // check.
        if(a == null) return null;

        string filename = a.FileName;
        // An embedded email is saved as a message file, so it gets the .eml extension that the
        // shell uses to pick a program.
        if(a.IsEmail) filename += ".eml";

        // A new GUID makes the name unique, so two attachments with the same file name never
        // overwrite each other; only the extension is kept so the default program can still be
        // chosen.
        var tempFileName = Path.ChangeExtension(FileFolder.GetTempFolder() + Guid.NewGuid(), Path.GetExtension(filename));
        try
        {
            View.File.SaveAttachment(tempFileName, null, a);
            tempFileNames.Add(tempFileName);
            FileFolder.AddTempFile(tempFileName);
            return tempFileName;
        }
        catch(Exception ex)
        {
            // On failure the user sees the whole exception, and null tells the caller to stop.
            MessageBox.Show(ex.ToString(), "Error saving attachment");
            return null;
        }
    }

    private void attachmentsControl_OnCopy(object sender, RoutedEventArgs e)
    {
        //Copy the attachment into the clipboard
        var attachment = e.OriginalSource as Attachment;
        // Only real files with a name and a non-zero size can go on the clipboard; an embedded
        // email or an empty attachment is ignored.
        if(attachment == null || string.IsNullOrEmpty(attachment.FileName) || attachment.Size == 0 || !attachment.IsFile) return;

        //We have to save the file in a temporary folder check of size is not 0
        var filename = SaveAttachmentToTemporaryFile(attachment);
        if(filename == null) return;

        var dataObject = new DataObject();
        var dragFileInfo = new FileFolder.DragFileInfo(filename);

        // The clipboard keeps the data object and reads both streams when the user pastes, so
        // they are left open.
        var mstream = FileFolder.GetFileDescriptor(dragFileInfo);
        var mstreamContent = FileFolder.GetFileContents(dragFileInfo);

        // Setting a file descriptor with its contents lets the shell paste the attachment as a new
        // file, not as a path to the temporary copy.
        dataObject.SetData("FileGroupDescriptorW", mstream);
        dataObject.SetData("FileContents", mstreamContent);

        Clipboard.SetDataObject(dataObject);
    }

    private void attachmentsControl_OnSave(object sender, RoutedEventArgs e)
    {
        //Save the attachment to a file chosen by the user
        var attachment = e.OriginalSource as Attachment;

        // The save dialog opens in the user's Downloads folder, with the attachment's own name
        // suggested.
        var downloadPath = FileFolder.GetPath(FileFolder.KnownFolder.Downloads);
        if(attachment.IsEmail)
        {
            // A display name may hold characters that are not allowed in a file name, so it is
            // encoded before use.
            downloadPath += "\\" + FileFolder.FileNameEncode(attachment.DisplayName);
            downloadPath += ".eml";
        }
        else downloadPath += "\\" + attachment.FileName;

        // The extension becomes the dialog's default filter, e.g. "report.pdf" gives "pdf" and the
        // filter "*.pdf".
        string ext = Path.GetExtension(downloadPath);
        ext = ext.TrimStart('.');
        var filename = FileFolder.SaveFileDialog($"{Resource.SaveAttachmentFile}", ext, $"{Resource.Attachment}|*.{ext}|All|*.*", placeName: downloadPath);
        if(!string.IsNullOrEmpty(filename))
        {
            try
            {
                View.File.SaveAttachment(filename, DateTime.Now, attachment);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error saving attachment");
                return;
            }
            MessageBox.Show(Resource.AttachmentDownloaded, Resource.TitleDownloadAttachment, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void attachmentsControl_OnOpen(object sender, RoutedEventArgs e)
    {
        var attachment = e.OriginalSource as Attachment;
        var filename = SaveAttachmentToTemporaryFile(attachment);
        if(filename == null) return;

        // Shell execute opens the file with the program registered for its extension.
        var proc = new ProcessStartInfo(filename) { UseShellExecute = true };
        var process = new Process();
        process.StartInfo = proc;
        // Without this, Exited is never raised and the temporary file is never deleted.
        process.EnableRaisingEvents = true;
        process.Exited += Proc_Exited;
        // The map is locked while the process starts, so an Exited handler that runs at once waits
        // until the process is registered. A file handed to a program that was already running
        // starts no process: it has no exit to wait for, and is deleted with the other temporary
        // files.
        lock(dicProcess)
        {
            if(process.Start()) dicProcess.Add(process, filename);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, not the UI thread, so it holds the map's lock.
    /// </summary>
    private static void Proc_Exited(object sender, EventArgs e)
    {
        lock(dicProcess)
        {
            Process procToRemove = null;
            // Scans every tracked process and does not use the sender, so a file is deleted once its
            // process has exited.
            foreach(var proc in dicProcess.Keys)
            {
                if(proc.HasExited)
                {
                    if(File.Exists(dicProcess[proc])) File.Delete(dicProcess[proc]);
                    procToRemove = proc;
                }
            }

            // Only the last exited process found is removed from the map, even when the scan deleted
            // files for several.
            if(procToRemove != null) dicProcess.Remove(procToRemove);
        }
    }
}
