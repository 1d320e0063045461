/*
 * Shows a settings dialog that edits the reopen option, clears the saved record list and loads or
 * revokes a license. The dialog tracks unsaved edits through IsDirty: each handler that changes
 * something calls RaisePropertyChanged, which marks the dialog dirty, and the dialog's own
 * PropertyChanged handler then enables the OK button. License actions rebuild the license grid
 * through UpdateLicenseInformation, which also resets which license buttons are enabled. The reset
 * and license actions save at once, while OK saves only the reopen option.
 */
using PSTReader.Common;
using PSTReader.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace PSTReader;

/// <summary>
/// DialogSetting.xaml の相互作用ロジック
/// </summary>
public partial class DialogSetting : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Set when the saved record list is cleared, so the caller can read it after the dialog
    /// closes.
    /// </summary>
    public bool IsResetRecords { get; set; }
    public bool IsLicenseUpdated { get; set; }

    private MainWindow mainWindow;

    public DialogSetting(MainWindow win)
    {
        this.mainWindow = win;
        eventArgCache = new Dictionary<string, PropertyChangedEventArgs>();
        InitializeComponent();

        var dic = GetTheme.FindTheme("default");

        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(dic);

        // Makes resource strings looked up afterwards, such as the title, follow the current
        // culture.
        Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

        this.Title = Properties.Resource.TitleSetting;

        checkBoxReOpen.IsChecked = Properties.Settings.Default.ReOpen;

        // _isdirty already starts false, so this raises no event; the direct handler call below
        // disables OK until something changes.
        IsDirty = false;
        PropertyChanged += DialogSetting_PropertyChanged;
        // The handler ignores its arguments, so null is passed for both.
        DialogSetting_PropertyChanged(null, null!);

        UpdateLicenseInformation();
    }

    /// <summary>
    /// A missing license enables only loading. With a license, any one of the four conditions
    /// enables Deactivate; for example, a status without the TimestampMismatch flag is enough on
    /// its own.
    /// </summary>
    private void UpdateLicenseButton()
    {
        if (LicenseValidator.License != null)
        {
            if ((LicenseValidator.License != null && LicenseValidator.License.IsValidityPeriod) ||
                LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.Activated) ||
                !LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.CommondMismatch) ||
                !LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.TimestampMismatch)
            )
            {

                this.buttonDeactivate.IsEnabled = true;
                this.buttonLoadLicense.IsEnabled = false;
            }
            else
            {
                this.buttonDeactivate.IsEnabled = false;
                this.buttonLoadLicense.IsEnabled = true;
            }

            return;
        }

        this.buttonDeactivate.IsEnabled = false;
        this.buttonLoadLicense.IsEnabled = true;
    }

    private object syncLock = new object();
    private Dictionary<string, PropertyChangedEventArgs> eventArgCache;
    private PropertyDescriptorCollection properties;


    [field: NonSerialized]
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns one shared args object per property name, created on first request under the lock;
    /// null or empty names throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public PropertyChangedEventArgs GetPropertyChangedEventArgs(string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            throw new ArgumentException("propertyName cannot be null or empty.");
            
        PropertyChangedEventArgs? args;
        lock (syncLock)
        {
            if (!eventArgCache.TryGetValue(propertyName, out args))
            {
                eventArgCache.Add(propertyName, args = new PropertyChangedEventArgs(propertyName));
            }
        }
        return args;
    }

    /// <summary>
    /// Extension point run after every notification, even when nobody is subscribed; empty here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected virtual void AfterPropertyChanged(string propertyName)
    {
    
    }
    /// <summary>
    /// Notifies, then marks the dialog dirty; the first such call also raises a notification for
    /// IsDirty itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void RaisePropertyChanged(string propertyName)
    {
        RaisePropertyChangedCore(propertyName);

        this.IsDirty = true;
    }

    /// <summary>
    /// Notifies without touching IsDirty, so the IsDirty setter can use it without recursion.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void RaisePropertyChangedCore(string propertyName)
    {
        PropertyChangedEventHandler? eh = this.PropertyChanged;
        if (eh != null)
        {
            PropertyChangedEventArgs e = GetPropertyChangedEventArgs(propertyName);
            eh(this, e);
        }

        AfterPropertyChanged(propertyName);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public virtual void Reset()
    {
        IsDirty = true;
    }

    private bool _isdirty;

    public bool IsDirty
    {
        get => _isdirty;
        set
        {
            // Raises a notification only when the value actually changes.
            if (_isdirty != value)
            {
                _isdirty = value;
                RaisePropertyChangedCore(nameof(IsDirty));

            }
        }
    }

    private void DialogSetting_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        this.buttonOK.IsEnabled = IsDirty;
    }

    private void buttonOK_Click(object sender, RoutedEventArgs e)
    {
        // Only the reopen option is saved here; the reset and license actions have already saved
        // their own changes.
        Properties.Settings.Default.ReOpen = checkBoxReOpen.IsChecked.Value;

        Properties.Settings.Default.Save();

        Close();
    }

    /// <summary>
    /// Closes without saving the reopen option, but a record reset or license change made earlier
    /// stays saved.
    /// </summary>
    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CheckBoxReOpen_Click(object sender, RoutedEventArgs e)
    {
        RaisePropertyChanged("ReOpen");
    }

    private void ButtonReset_Click(object sender, RoutedEventArgs e)
    {
        // Saved at once and not undone by Cancel.
        Properties.Settings.Default.LastGoodFiles = "";
        Properties.Settings.Default.Save();

        IsResetRecords = true;
        RaisePropertyChanged("IsResetRecords");
    }

    private void buttonDeactivate_Click(object sender, RoutedEventArgs e)
    {
        LicenseValidator.RevokeLicense();

        IsLicenseUpdated = true;
        RaisePropertyChanged("IsLicenseUpdated");

        UpdateLicenseInformation();
    }

    private void buttonLoadLicense_Click(object sender, RoutedEventArgs e)
    {
        // The stored license is cleared and saved before the file dialog opens, so it stays
        // cleared even if the user cancels.
        Properties.Settings.Default.License = null;
        Properties.Settings.Default.Save();

        var dialog = new OpenFileDialog();

        dialog.CheckFileExists = true;
        dialog.DefaultExt = ".lic";
        dialog.Filter = "PST Reader License (*.lic)|*.lic|All Files (*.*)|*.*";

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // progress is disposed when the block ends, including when loading throws.
                using (var progress = new DeviceStatus())
                {
                    var licenseFile = dialog.FileName;
                    string license = File.ReadAllText(licenseFile);

                    LicenseValidator.LoadLocalLicenseFile(licenseFile);

                    UpdateLicenseInformation();

                    this.IsLicenseUpdated = true;
                    RaisePropertyChanged(nameof(IsLicenseUpdated));
                }
            }
            catch
            {
                _ = MessageBox.Show(Properties.Resource.ErrorInvalidLicenseMessage, Properties.Resource.ErrorInvalidLicenseTitle, MessageBoxButton.OK);
            }
        }
    }

    /// <summary>
    /// Rebuilds the license grid from scratch. The row counter advances only when a row is added,
    /// so rows stay contiguous; for example, with no organization but a department, the department
    /// goes in row 0 and the start date in row 1.
    /// </summary>
    private void UpdateLicenseInformation()
    {
        int row = 0;

        this.gridLicense.Children.Clear();

        if (LicenseValidator.License != null)
        {
            string organization = LicenseValidator.License.OrganizationName;

            if(!string.IsNullOrWhiteSpace(organization))
                AddRow(Properties.Resource.HeaderUserName, organization, row++);

            string department = LicenseValidator.License.DepartmentName;

            if (!string.IsNullOrWhiteSpace(department))
                AddRow(Properties.Resource.HeaderDepartment, department, row++);

            AddRow(Properties.Resource.HeaderContractStartDate, LicenseValidator.License.StartDate.ToString(), row++);

            AddRow(Properties.Resource.HeaderContractEndDate, LicenseValidator.License.EndDate.ToString(), row++);

            AddRow(Properties.Resource.HeaderLicenseType, LicenseValidator.License.LicenseType.ToString(), row++);

            // An expired license gets an extra row under the license type header.
            if(!LicenseValidator.License.IsValidityPeriod)
                AddRow(Properties.Resource.HeaderLicenseType, Properties.Resource.ErrorExpiredTitle, row++);
        }
        else
        {
            AddRow(Properties.Resource.HeaderLicenseType, LicenseValidator.LicenseType.ToString(), row++);
        }

        // The registered date row is added only when the status carries the CommondMismatch flag.
        if ((Properties.Resource.HeaderRegisteredDate != null) && LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.CommondMismatch))
            AddRow(Properties.Resource.HeaderRegisteredDate, LicenseValidator.RegisteredDate.ToString(), row++);

        // Button states are refreshed on every rebuild so they match the license shown.
        UpdateLicenseButton();
    }

    /// <summary>
    /// Adds a label in column 0 and its value in column 1 of the given row.
    /// </summary>
    private void AddRow(string label, string description, int row)
    {
        var txtLabel = new TextBlock();
        var txtDescription = new TextBlock();

        txtLabel.SetValue(Grid.ColumnProperty, 0);
        txtDescription.SetValue(Grid.ColumnProperty, 1);
        txtLabel.SetValue(Grid.RowProperty, row);
        txtDescription.SetValue(Grid.RowProperty, row);

        txtLabel.Text = label;
        txtDescription.Text = description;

        this.gridLicense.Children.Add(txtLabel);
        this.gridLicense.Children.Add(txtDescription);
    }
}
