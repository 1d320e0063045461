/*
 * Shows an about window. The constructor loads the default theme, copies the thread's culture into
 * its UI culture, and fills in the EULA text and the running assembly's version. The window can be
 * dragged with the left mouse button, and hyperlinks open through the shell.
 */
using PSTReader.WPF;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace PSTReader
{
    /// <summary>
    /// Interaktionslogik für DialogAbout.xaml
    /// </summary>
    public partial class DialogAbout : Window
    {
        public DialogAbout()
        {
            InitializeComponent();

            ResourceDictionary resource = GetTheme.FindTheme("default");
            // Clearing first leaves the default theme as the only merged dictionary.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resource);

            // Done before reading the EULA resource below, so that lookup uses the same culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            textBlockEULA.Text = Properties.Resource.EULA;

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            textBlockVersion.Text = $"Version {version}";
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove works only while the left button is held, hence the check.
                this.DragMove();
            }
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the system's default handler open the link.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
