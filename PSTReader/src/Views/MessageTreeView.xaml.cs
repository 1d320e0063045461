using System.Collections;
using System.Windows;

namespace PSTReader.Views;

/// <summary>
/// Logique d'interaction pour MessageTreeView.xaml
/// </summary>
public partial class MessageTreeView
{
    /// <summary>
    /// Constructor
    /// </summary>
    public MessageTreeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// List of emails
    /// </summary>
    public IEnumerable ItemsSource
    {
        get => treeViewMessage.ItemsSource;
        set => treeViewMessage.ItemsSource = value;
    }

    public object SelectedItem
    {
        get => treeViewMessage.SelectedItem;
    }

    /// <summary>
    /// Click on a email : Custom event called Email is Selected.
    /// </summary>
    public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;
    /// <summary>
    /// The event is forwarded with the inner tree view as sender, so handlers see that control
    /// rather than this user control.
    /// </summary>
    private void treeViewMessage_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (SelectedItemChanged != null)
        {
            SelectedItemChanged.Invoke(sender, e);
        }
    }
}
