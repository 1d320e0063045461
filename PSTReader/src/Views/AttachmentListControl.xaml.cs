using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PSTReader.PST;

namespace PSTReader.Views;

/// <summary>
/// Lists the current message's attachments (its DataContext is the View). Open (also a double
/// click), save and copy raise OnOpen, OnSave and OnCopy with the Attachment as the original source.
/// </summary>
public partial class AttachmentListControl : UserControl
{
    /// <summary> The copied event </summary>
    public static readonly RoutedEvent OnCopyEvent = EventManager.RegisterRoutedEvent(
        "OnCopy",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(AttachmentListControl));

    /// <summary>Raised when an attachment is to be copied. </summary>
    public event RoutedEventHandler OnCopy
    {
        add => AddHandler(OnCopyEvent, value);
        remove => RemoveHandler(OnCopyEvent, value);
    }

    /// <summary> The saved event </summary>
    public static readonly RoutedEvent OnSaveEvent = EventManager.RegisterRoutedEvent(
        "OnSave",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(AttachmentListControl));

    /// <summary>Raised when an attachment is to be saved. </summary>
    public event RoutedEventHandler OnSave
    {
        add => AddHandler(OnSaveEvent, value);
        remove => RemoveHandler(OnSaveEvent, value);
    }

    /// <summary> The opened event </summary>
    public static readonly RoutedEvent OnOpenEvent = EventManager.RegisterRoutedEvent(
        "OnOpen",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(AttachmentListControl));

    /// <summary>Raised when an attachment is to be opened. </summary>
    public event RoutedEventHandler OnOpen
    {
        add => AddHandler(OnOpenEvent, value);
        remove => RemoveHandler(OnOpenEvent, value);
    }

    public AttachmentListControl()
    {
        InitializeComponent();
    }

    /// <summary>Raises the event with the attachment the clicked element shows.</summary>
    private void Raise(RoutedEvent routedEvent, object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is Attachment attachment)
            RaiseEvent(new RoutedEventArgs(routedEvent, attachment));
    }

    private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
            Raise(OnOpenEvent, sender);
    }

    private void MenuOpen_Click(object sender, RoutedEventArgs e) => Raise(OnOpenEvent, sender);

    private void MenuSave_Click(object sender, RoutedEventArgs e) => Raise(OnSaveEvent, sender);

    private void MenuCopy_Click(object sender, RoutedEventArgs e) => Raise(OnCopyEvent, sender);
}
