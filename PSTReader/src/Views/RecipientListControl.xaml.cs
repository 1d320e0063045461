using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace PSTReader.Views;

/// <summary>
/// Shows recipients as hyperlinks whose Tag is the Recipient; a click raises OnOpen with the
/// hyperlink as the original source.
/// </summary>
public partial class RecipientListControl : UserControl
{
    /// <summary> The property for the recipients shown</summary>
    public static readonly DependencyProperty RecipientsProperty = DependencyProperty.Register("Recipients",
        typeof(IEnumerable),
        typeof(RecipientListControl));

    /// <summary> The opened event </summary>
    public static readonly RoutedEvent OnOpenEvent = EventManager.RegisterRoutedEvent(
        "OnOpen",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(RecipientListControl));

    /// <summary>Raised when a recipient is clicked. </summary>
    public event RoutedEventHandler OnOpen
    {
        add => AddHandler(OnOpenEvent, value);
        remove => RemoveHandler(OnOpenEvent, value);
    }

    public RecipientListControl()
    {
        InitializeComponent();
    }

    /// <summary>Gets or sets the recipients shown.</summary>
    public IEnumerable Recipients
    {
        get => (IEnumerable)GetValue(RecipientsProperty);
        set => SetValue(RecipientsProperty, value);
    }

    private void Hyperlink_Click(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(OnOpenEvent, sender));
    }
}
