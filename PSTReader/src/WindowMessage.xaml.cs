/*
 * Shows one message through messageItemView and opens modal dialogs from its click events. Setting
 * View hands the view on to messageItemView. An address click opens an address dialog for the
 * clicked recipient, a header-detail click opens a header dialog, and Escape closes the window.
 */
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using PSTReader.PST;
using PSTReader.WPF;

namespace PSTReader;

public partial class WindowMessage : Window
{
    private WindowUtil windowUtil;
    private Views.View _view;

    public WindowMessage()
    {
        InitializeComponent();
        windowUtil = new WindowUtil(this, null, null);

        // テーマ適用
        ResourceDictionary dic = GetTheme.FindTheme("default");
        // Clearing first leaves the found theme as the only merged dictionary.
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(dic);

        // Makes UI resource lookups follow the same culture the thread uses for formatting.
        Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
        messageItemView.OnAddressClicked += MessageItemView_OnAddressClicked;
        messageItemView.OnHeaderDetailClicked += MessageItemView_OnHeaderDetailClicked;

        // Escapeでウィンドウ閉じる
        PreviewKeyDown += HandleEsc;
    }

    public Views.View View
    {
        get => _view;
        set
        {
            // The same view object set again does not reach messageItemView a second time.
            if (!ReferenceEquals(_view, value))
            {
                _view = value;
                messageItemView.View = value;
            }
        }
    }

    private void MessageItemView_OnAddressClicked(object sender, RoutedEventArgs e)
    {
        DialogAddress dlg = new DialogAddress();
        dlg.Owner = this;
        // The original source must be a Hyperlink whose Tag holds a Recipient, or the casts throw.
        dlg.Recipient = (Recipient)((Hyperlink)e.OriginalSource).Tag;
        dlg.ShowDialog();
    }

    private void MessageItemView_OnHeaderDetailClicked(object sender, RoutedEventArgs e)
    {
        // Only the first property with this CsvId opens a dialog; with no match nothing is shown.
        foreach (Property p in e.OriginalSource as Property[])
        {
            if (p.CsvId == "007d")
            {
                DialogHeaderDetail dlg = new DialogHeaderDetail();
                dlg.Header = p.Value;
                dlg.Owner = this;
                dlg.ShowDialog();
                break;
            }
        }
    }

    private void HandleEsc(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
