using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PSTReader.Views;

public partial class MessageHeaderView : UserControl
{
    /// <summary> The property for the <see cref="View" /> of this control</summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View",
        typeof(View),
        typeof(MessageHeaderView),
        new FrameworkPropertyMetadata(OnViewChanged));

    /// <summary>
    /// These two fields are declared but never used in this class.
    /// </summary>
    private readonly List<string> tempFileNames = new();

    private static readonly Dictionary<Process, string> dicProcess = new();

    /// <summary> The copied event </summary>
    public static readonly RoutedEvent OnCopyEvent = EventManager.RegisterRoutedEvent(
        "OnCopy",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(MessageHeaderView));

    /// <summary>Raised when a CopyEvent occurs. </summary>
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
        typeof(MessageHeaderView));

    /// <summary>Raised when a SaveEvent occurs. </summary>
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
        typeof(MessageHeaderView));

    /// <summary>Raised when a OpenEvent occurs. </summary>
    public event RoutedEventHandler OnOpen
    {
        add => AddHandler(OnOpenEvent, value);
        remove => RemoveHandler(OnOpenEvent, value);
    }

    /// <summary> The header detail event </summary>
    public static readonly RoutedEvent OnHeaderDetailEvent = EventManager.RegisterRoutedEvent(
        "OnHeaderDetail",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(MessageHeaderView));

    /// <summary>Raised when a HeaderDetailEvent occurs. </summary>
    public event RoutedEventHandler OnHeaderDetail
    {
        add => AddHandler(OnHeaderDetailEvent, value);
        remove => RemoveHandler(OnHeaderDetailEvent, value);
    }

    /// <summary>Set the View</summary>
    public void SetView(View v)
    {
        View = v;
    }

    private static void OnViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        (obj as MessageHeaderView).DataContext = (obj as MessageHeaderView).View;
    }

    /// <summary>Gets the view-level object.</summary>
    public View View
    {
        // Setting View, directly or through SetView, makes it the data context through
        // OnViewChanged.
        get => (View)GetValue(ViewProperty);
        set => SetValue(ViewProperty, value);
    }

    /// <summary>Constructs a new instance of the <see cref="MessageHeaderView" /> class. </summary>
    public MessageHeaderView()
    {
        InitializeComponent();

        //Declare events listeners
        listOriginator.OnOpen += ListRecipient_OnOpen;
        // All three recipient lists share one handler, so an open request from any of them bubbles
        // up as this control's OnOpen event.
        listTo.OnOpen += ListRecipient_OnOpen;
        listCc.OnOpen += ListRecipient_OnOpen;
    }

    private void ListRecipient_OnOpen(object sender, RoutedEventArgs e)
    {
        // The clicked recipient is passed on as the original source of the new event.
        RaiseEvent(new RoutedEventArgs(OnOpenEvent, e.OriginalSource));
    }

    private void listRecipients_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void ButtonDetail_Click(object sender, RoutedEventArgs e)
    {
        // Get the properties in the message
        RaiseEvent(new RoutedEventArgs(OnHeaderDetailEvent, View.CurrentProperties.ToArray()));
    }
}
