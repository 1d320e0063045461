/*
 * Shows one message through Header, Body and Attachment child controls, which share the View set
 * on this control; that View also becomes the DataContext. Header's clicks are raised again as
 * bubbling routed events from here, so ancestors can handle them. OpenFile reads an xst file's
 * folder tree on a background task and passes it to View on the UI dispatcher, with View busy and
 * a wait cursor until it ends.
 */
using PSTReader.PST;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PSTReader.Views;
public partial class MessageItemView : System.Windows.Controls.UserControl
{
  #region Dependency Property

  /// <summary>
  /// Each change of this property runs OnViewChanged, which keeps the child controls in step with
  /// it.
  /// </summary>
  public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View", typeof(View),
    typeof(MessageItemView), new FrameworkPropertyMetadata(OnViewChanged));

  private static void OnViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
  {
    MessageItemView itemView = obj as MessageItemView;
    itemView.DataContext = itemView.View;
    itemView.Header.View = itemView.View;
    itemView.Body.View = itemView.View;
    itemView.Attachment.View = itemView.View;
  }
  #endregion
  public bool HasMessageHeader
  {
    get
    {
      // True only when a View is set and that View has a current message.
      if (View != null && View.CurrentMessage != null)
        return true;
      return false;
    }
  }

  public View View
  {
    get => (View)GetValue(ViewProperty);
    set => SetValue(ViewProperty, value);
  }

  private List<string> tempFileNames = new List<string>();
  private static Dictionary<Process, string> dicProcess = new Dictionary<Process, string>();
  public MessageItemView()
  {
    InitializeComponent();

    Header.OnOpen += Header_OnOpen;
    Header.OnHeaderDetail += Header_OnHeaderDetail;
  }

  private void Header_OnHeaderDetail(object sender, RoutedEventArgs e)
  {
    // The Header's OriginalSource is kept, so handlers can tell which element was clicked.
    RaiseEvent(new RoutedEventArgs(OnHeaderDetailClickedEvent, e.OriginalSource));
  }

  private void Header_OnOpen(object sender, RoutedEventArgs e)
  {
    RaiseEvent(new RoutedEventArgs(OnAddressClickedEvent, e.OriginalSource));
  }

  public static readonly RoutedEvent OnAddressClickedEvent = EventManager.RegisterRoutedEvent(
    "OnAddressClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MessageItemView));

  public event RoutedEventHandler OnAddressClicked
  {
    add { AddHandler(OnAddressClickedEvent, value); }
    remove { RemoveHandler(OnAddressClickedEvent, value); }
  }

  public static readonly RoutedEvent OnHeaderDetailClickedEvent = EventManager.RegisterRoutedEvent(
    "OnHeaderDetailClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MessageItemView));

  public event RoutedEventHandler OnHeaderDetailClicked
  {
    add { AddHandler(OnHeaderDetailClickedEvent, value); }
    remove { RemoveHandler(OnHeaderDetailClickedEvent, value); }
  }

  public void OpenFile(XstFile xstFile, RootFolderView rootFolderView)
  {
    View?.Clear();
    ShowStatus("Loading...");
    Mouse.OverrideCursor = Cursors.Wait;
    View.File = xstFile;
    // Reading the folder tree runs off the UI thread, and only UpdateFolderViews is sent back to
    // the dispatcher.
    Task.Factory.StartNew(() =>
    {
      try
      {
        Folder root = xstFile.ReadFolderTree();
        System.Windows.Application.Current.Dispatcher.Invoke(() => View.UpdateFolderViews(root, rootFolderView));
      }
      catch (Exception ex)
      {
        // The error is caught here, so the continuation below still clears the busy state and the
        // cursor.
        System.Windows.MessageBox.Show(ex.ToString(), "Error reading xst file");
      }
    }).ContinueWith(task => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
      ShowStatus(null);
      Mouse.OverrideCursor = null;
    }));
  }

  public void ShowStatus(string? status)
  {
    // The text is not shown: any non-null value, such as "Loading...", sets IsBusy, null clears
    // it, and without a View nothing changes.
    if (View != null)
      if (status != null)
      {
        View.IsBusy = true;
      }
      else
        View.IsBusy = false;
  }

  public void ShowMessage(MessageView mv)
  {
  }
}
