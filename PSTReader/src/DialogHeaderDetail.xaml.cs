/*
 * Shows header text in a dialog. The write-only Header property puts text straight into the text
 * box, and the OK button closes the window.
 */
using PSTReader.WPF;
using System.Windows;

namespace PSTReader {
    /// <summary>
    /// Interaktionslogik für DialogHeaderDetail.xaml
    /// </summary>
    public partial class DialogHeaderDetail : Window {
        private WindowUtil windowUtil;
        private string _header;
        public string Header
        {
            set
            {
                // This writes directly to the control, so it needs InitializeComponent to have
                // run, which the constructor does.
                textBoxHeader.Text = value;
            }
        }

        public DialogHeaderDetail() {
            InitializeComponent();

            Title = Properties.Resource.TitleHeaderDetail;

            windowUtil = new WindowUtil(this);

            ResourceDictionary resource = GetTheme.FindTheme("default");
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resource);
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
