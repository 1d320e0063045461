/*
 * Prompts for a file's password and records three check box choices. The text lives in a masked
 * box or a plain text box, depending on the show option. Toggling copies the text across, and OK
 * reads whichever box is visible into Password. After the dialog returns true, callers read
 * Password, the flags and PasswordHash, which is the CRC32 of the password's ASCII bytes.
 */
using PSTReader.WPF;
using System.IO;
using System.Text;
using System.Windows;

namespace PSTReader
{
    /// <summary>
    /// Interaction logic for DialogPassword.xaml
    /// </summary>
    public partial class DialogPassword : Window
    {
        private string _filename = null;
        private string _password = null;
        private bool _IsSavePassword = false;
        private bool _IsShowPassword = false;
        private bool _IsOpenAtStartup = false;

        public DialogPassword()
        {
            InitializeComponent();

            ResourceDictionary resource = GetTheme.FindTheme("default");
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resource);

            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            passwordBox.Focus();

            // Binds the window to itself so the XAML can reach its own properties.
            DataContext = this;
        }

        public string FileName {
            get { return _filename; }
            set {
                // Equal values return early, so the title is rebuilt only when the file changes.
                if (_filename == value) return;
                _filename = value;

                if (string.IsNullOrWhiteSpace(value))
                {
                    Title = Properties.Resource.TitlePassword;
                }
                else
                {
                    // Only the name part is shown: a path ending in mail.pst gives the title
                    // followed by " - mail.pst".
                    Title = Properties.Resource.TitlePassword + " - " + System.IO.Path.GetFileName(value);
                }
            }
        }
        public string Password {
            get { return _password; }
            set {
                if(_password != value)
                {
                    _password = value;
                    // Both controls get the value, so switching visibility shows the same text.
                    passwordBox.Password = _password;
                    textBoxPassword.Text = _password;
                }
            }
        }
        public uint PasswordHash
        {
            get
            {
                // Needs Password set first, because GetBytes throws on null. Non-ASCII characters
                // become '?', so such passwords hash like their '?' form.
                byte[] data = Encoding.ASCII.GetBytes(_password);
                return CRC32.ComputeCRC(0, data);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if(sender == buttonOK)
            {
                // Reads from the visible control, because edits are copied to the other one only
                // when the option is toggled.
                if(_IsShowPassword)
                {
                    Password = textBoxPassword.Text;
                }
                else
                {
                    Password = passwordBox.Password;
                }
                DialogResult = true;
                Close();
            }
            else if(sender == buttonCancel)
            {
                DialogResult = false;
                Close();
            }
        }

        void CheckBox_SavePassword(object sender, RoutedEventArgs e)
        {
            // The cast expects a two-state check box; a null IsChecked would throw.
            _IsSavePassword = (bool)checkBoxSavePassword.IsChecked;
        }

        void CheckBox_OpenAtStartup(object sender, RoutedEventArgs e)
        {
            _IsOpenAtStartup = (bool)checkBoxOpenAtStartup.IsChecked;
        }

        void CheckBox_ShowPassword(object sender, RoutedEventArgs e)
        {
            _IsShowPassword = (bool)checkBoxShowPassword.IsChecked;
            // Text moves from the control being hidden to the one being shown, so typed characters
            // carry over.
            if (_IsShowPassword)
            {
                textBoxPassword.Text = passwordBox.Password;
                passwordBox.Visibility = Visibility.Collapsed;
                textBoxPassword.Visibility = Visibility.Visible;
            }
            else
            {
                passwordBox.Password = textBoxPassword.Text;
                passwordBox.Visibility = Visibility.Visible;
                textBoxPassword.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// These flags hold the state from the last check box event and are read once the dialog
        /// has closed.
        /// </summary>
        public bool IsSavePassword { get { return _IsSavePassword; } }
        public bool IsShowPassword { get { return _IsShowPassword; } }
        public bool IsOpenAtStartup { get { return _IsOpenAtStartup; } }

    }
}
