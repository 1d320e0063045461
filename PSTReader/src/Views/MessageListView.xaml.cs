/*
 * Code-behind for a message list that wraps a ListView, forwarding its selection and double-click
 * events and exposing its items, selection and column widths. Clicking a column header sorts by
 * that header's Tag and marks the column with a SortAdorner. The Copy and SaveAs commands take the
 * selected MessageView items, load each message's details through its folder's XstFile, and
 * convert them with EML.ConvertFromMessage. Copy puts the resulting files on the clipboard on the
 * UI thread, while SaveAs writes them on a background task that asks for a folder through the
 * dispatcher.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Text.Json;
using PSTReader.Tools;
using PSTReader.Properties;

namespace PSTReader.Views;

/// <summary>
/// Logique d'interaction pour MessageListView.xaml
/// </summary>
public partial class MessageListView
{
    /// <summary>
    /// Constructor
    /// </summary>
    public MessageListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// List of emails
    /// </summary>
    public IEnumerable ItemsSource
    {
        get => listViewMessage.ItemsSource;
        set => listViewMessage.ItemsSource = value;
    }
    /// <summary>
    /// Column Header is clicked.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        listViewMessage.SelectedItem = null;
        if (sender is GridViewColumnHeader column)
        {
            // The header's Tag must hold the name of the property to sort by; it is also how
            // SortMessages finds the header again.
            SortMessages(column.Tag.ToString()!, ListSortDirection.Ascending);
            listViewMessage.ScrollIntoView(listViewMessage.SelectedItem);
        }
    }

    /// <summary>
    /// Sort a property of the sources list.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="direction"></param>
    /// <param name="ifNoneAlready"></param>
    private void SortMessages(string property, ListSortDirection direction, bool ifNoneAlready = false)
    {
        // First throws if no column header has a Tag equal to property, so every sortable column
        // needs a matching Tag.
        GridViewColumnHeader header = ((GridView)listViewMessage.View).Columns
            .Select(c => (GridViewColumnHeader)c.Header)
            .First(h => h.Tag.ToString() == property);
        SortDescriptionCollection sorts = listViewMessage.Items.SortDescriptions;

        // With ifNoneAlready set, a sort that already exists is left untouched, so this acts only
        // as a default sort.
        if (ifNoneAlready && sorts.Count > 0)
        {
            return;
        }

        IEnumerable<SortDescription> existing = sorts.Where(s => s.PropertyName == property);
        // A second click on the same column flips its direction, so Subject goes Ascending, then
        // Descending, then Ascending again.
        if (existing.Count() > 0)
        {
            SortDescription existingOne = existing.First();
            direction = existingOne.Direction == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            sorts.Remove(existingOne);
        }
        // Inserting at index 0 makes the last clicked column the primary key; sorts added by
        // earlier clicks stay behind it as secondary keys.
        sorts.Insert(0, new SortDescription(property, direction));

        AdornerLayer layer = AdornerLayer.GetAdornerLayer(header);
        SortAdorner? adorner = null;
        Adorner[]? adorners = layer.GetAdorners(header);
        if (adorners != null)
        {
            // Only this header's old adorner is replaced, so arrows on previously sorted columns
            // stay visible, matching their remaining sort descriptions.
            adorner = adorners.Cast<SortAdorner>()?.FirstOrDefault(s => s != null);
        }

        if (adorner != null)
        {
            layer.Remove(adorner);
        }

        adorner = new(header, direction);
        layer.Add(adorner);
    }

    /// <summary>
    /// Click on a email : Custom event called Email is Selected.
    /// </summary>
    public event SelectionChangedEventHandler SelectionChanged;
    private void listViewMessage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The original sender and arguments are passed on unchanged, so subscribers see the inner
        // ListView as sender.
        SelectionChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Index of selected message
    /// </summary>
    public int SelectedIndex
    {
        get => listViewMessage.SelectedIndex;
    }

    /// <summary>
    /// Selected message
    /// </summary>
    public object SelectedItem
    {
        get => listViewMessage.SelectedItem;
    }

    /// <summary>
    /// Display the folder's name of the message
    /// </summary>
    private bool _isfoldernamevisible;
    public bool IsFolderNameVisible
    {
        get => _isfoldernamevisible;
        set
        {
            _isfoldernamevisible = value;
            if (value)
            {
                // A width of 0 hides the folder column, and 150 shows it again.
                columnFolderName.Width = 150;
            }
            else
            {
                columnFolderName.Width = 0;
            }
        }
    }

    /// <summary>
    /// Get and set the columns width
    /// </summary>
    public string ColumnsWidth
    {
        get
        {
            // One entry is recorded per column in display order, using ActualWidth, so a hidden
            // folder column is saved as 0.
            List<double> widths = new List<double>();
            foreach (GridViewColumn column in gridMessage.Columns)
            {
                widths.Add(column.ActualWidth);
            }
            // For example, seven columns produce a JSON array such as [45,32,350,100,100,120,70].
            string columns = JsonSerializer.Serialize(widths);
            return columns;
        }
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                List<double> widths = JsonSerializer.Deserialize<List<double>>(value)!;
                // A saved list whose length differs from the current column count is replaced by
                // the built-in widths.
                if (widths.Count != gridMessage.Columns.Count)
                {   // Default value.
                    widths = new() { 45, 32, 350, 100, 100, 120, 70 };
                }

                for (int i = 0; i < gridMessage.Columns.Count; i++)
                {
                    // Zero entries are skipped, so a column saved while hidden keeps the width it
                    // already has instead of being collapsed again.
                    if (widths[i] != 0)
                    {
                        gridMessage.Columns[i].Width = widths[i];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Double click on a email.
    /// </summary>
    public event MouseButtonEventHandler ItemDoubleClicked;
    private void listViewMessage_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The event is raised only when the sender is a ListView and at least one handler is
        // attached.
        if (sender is ListView && ItemDoubleClicked != null)
        {
            ItemDoubleClicked(sender, e);
        }
    }

    /// <summary>
    /// Copy EML file in the clipoard
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (listViewMessage.SelectedItems != null)
        {
            // Every selected item is cast to MessageView, so the list must contain only
            // MessageView objects.
            List<MessageView> messageViews = listViewMessage.SelectedItems.Cast<MessageView>().ToList();

            // Commands are told apart by their RoutedCommand name; any command other than Copy or
            // SaveAs does nothing.
            if (((RoutedCommand)e.Command).Name == "Copy")
            {
                CopyEmails(messageViews);
            }
            else if (((RoutedCommand)e.Command).Name == "SaveAs")
            {
                SaveEmailsInEML(messageViews);
            }
        }
    }

    /// <summary>
    /// Copy emails in the clipboard as EML files.
    /// </summary>
    /// <param name="messages"></param>
    private void CopyEmails(List<MessageView> messages)
    {
        StringCollection files = new();
        try
        {
            foreach (MessageView message in messages)
            {
                // Message details are read before conversion, so the EML contains the full message
                // and not only the list data.
                message.Message.Folder.XstFile.ReadMessageDetails(message.Message);
                // With a null folder, ConvertFromMessage returns the path of the file it creates,
                // which is then registered with FileFolder.AddTempFile.
                string file = PSTReader.PST.EML.ConvertFromMessage((string)null, message.Message);
                FileFolder.AddTempFile(file);
                files.Add(file);
                // The clipboard file list is set again after each message, growing by one file
                // every time.
                Clipboard.SetFileDropList(files);
            }
        }
        catch (Exception ex)
        {
            // A failed copy is shown; the clipboard keeps the messages copied before it.
            MessageBox.Show(ex.ToString(), "Error exporting messages");
        }
    }

    /// <summary>
    /// Returns the name of the folder where to save the messages.
    /// </summary>
    /// <param name="messageView"></param>
    /// <returns></returns>
    private string GetEmailsExportFolderNameDialog(MessageView messageView)
    {
        // This method opens the folder selection dialog on the UI thread.
        string initialFolder = Settings.Default.LastExportFolder;
        // If no folder was saved, or the saved folder no longer exists, the dialog starts in the
        // user's Documents folder.
        if (string.IsNullOrEmpty(initialFolder) || !Directory.Exists(initialFolder))
        {
            initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        string? pathName = null;
        // The caller runs on a background task, so the dialog must be shown through the
        // application's dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            pathName = FileFolder.SelectFolderDialog(initialFolder, Resource.TitleChooseFolderToSave);
            if (pathName != null)
            {
                // This adds exactly one trailing backslash, so both "C:\Exports" and "C:\Exports\"
                // become "C:\Exports\".
                pathName = pathName.TrimEnd('\\') + "\\";
            }
        });

        // A cancelled dialog leaves the saved folder unchanged, so the next export starts in the
        // same place.
        if (!string.IsNullOrEmpty(pathName))
        {
            Settings.Default.LastExportFolder = pathName;
            Settings.Default.Save();
        }

        return pathName;
    }

    /// <summary>
    /// Save email in EML format.
    /// </summary>
    /// <param name="messages"></param>
    private void SaveEmailsInEML(List<MessageView> messages)
    {
        // The wait cursor is set on the UI thread before the task starts, and the continuation
        // clears it.
        Mouse.OverrideCursor = Cursors.Wait;

        // Reading details and writing the files happen off the UI thread so the window stays
        // responsive while several messages are exported.
        Task.Factory.StartNew(() =>
        {
            // Get the folder name.
            string? pathName;
            if (messages.Count == 1)
            {
                pathName = GetEmailsExportFolderNameDialog(messages[0]);
                if (pathName != null)
                {
                    messages[0].Message.Folder.XstFile.ReadMessageDetails(messages[0].Message);
                    // Given a folder, ConvertFromMessage writes the EML file into it, and the
                    // returned value is discarded.
                    _ = PSTReader.PST.EML.ConvertFromMessage(pathName, messages[0].Message);
                }
            }
            else
            {
                pathName = GetEmailsExportFolderNameDialog(null);
                if (pathName != null)
                {
                    foreach (MessageView messageView in messages)
                    {
                        messageView.Message.Folder.XstFile.ReadMessageDetails(messageView.Message);
                        _ = PSTReader.PST.EML.ConvertFromMessage(pathName, messageView.Message);
                    }
                }
            }
        })
        .ContinueWith(task =>
        {
            // The continuation runs for both success and failure, and resets the cursor on the UI
            // thread through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
                // A failed export is shown, so no missing file goes unnoticed.
                if (task.Exception != null)
                {
                    // task.Exception is an AggregateException, and its InnerException shows the
                    // first error thrown inside the export task.
                    MessageBox.Show(task.Exception.InnerException.ToString(), "Error exporting messages");
                }
            });

        });
    }
}
