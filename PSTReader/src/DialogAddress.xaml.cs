/*
 * Displays one recipient's details. Each assignment to Recipient rebinds the window's data
 * context, so the bound fields refresh. The constructor sets the title, theme and UI culture, and
 * the button closes the window.
 */
using PSTReader.PST;
using PSTReader.WPF;
using System.Windows;

namespace PSTReader
{
    /// <summary>
    /// Interaktionslogik für DialogAddress.xaml
    /// </summary>
    public partial class DialogAddress : Window
    {
        private Recipient _recipient;
        public Recipient Recipient
        {
            get { return _recipient; }
            set { 
                _recipient = value; 
                // Resetting to null first makes the bindings refresh even when the same object is
                // assigned again.
                DataContext = null; 
                DataContext = Recipient; 
            }
        }

        public DialogAddress()
        {
            InitializeComponent();

            Title = Properties.Resource.TitleAddress;

            // Recipient is still null here, so the bindings stay empty until the setter runs.
            DataContext = Recipient;

            ResourceDictionary resource = GetTheme.FindTheme("default");
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resource);

            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
