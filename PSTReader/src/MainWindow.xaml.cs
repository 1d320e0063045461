/*
 * Displays the contents of .pst files (the open dialog filters on *.pst) in three panes: a folder
 * tree, a message list and a message detail view, with a toolbar and custom title-bar buttons.
 * Every toolbar item routes back through the window's own ICommand members, and Execute hands
 * opened files to LoadXstFile. LoadXstFile reads the file's properties and folder tree, applies
 * the password and license checks, adds a RootFolderView to the tree's bound collection and
 * records the file in the history. Selecting a folder loads its messages into the list, and
 * selecting a message loads its details into the right pane. Settings are a JSON Config stored in
 * a current-user registry value; they are loaded in the constructor and saved after each open and
 * on close, and files left open are reopened on first activation.
 */
using Microsoft.Win32;
using PSTReader.Common;
using PSTReader.PST;
using PSTReader.Tools;
using PSTReader.Views;
using PSTReader.WPF;
using PSTReader.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PSTReader
{
	public partial class MainWindow : Window, ICommand
	{
		WindowUtil windowUtil;
		private List<ToolbarItem> listToolbar;
		private MessageTreeView treeView;
		private MessageListView listView;
		private MessageItemView messageItemView;
		private ToolbarItem toolbarItemOpen;
		private ToolbarItem toolbarItemClose;
		private ToolbarItem toolbarItemSearch;
		/// <summary>
		/// Rebuilt from the config's file history on every UpdateFileHistoryMenu call, with one
		/// ReOpen item per FileRecord.
		/// </summary>
		private List<ToolbarItem> toolbarItemHistory;

		private Config applicationConfig;
		/// <summary>
		/// Bound as the tree's ItemsSource. LoadXstFile adds one entry per loaded file, and the
		/// Close command removes the selected one.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<RootFolderView> RootFolders;

		/// <summary>
		/// Secondary windows that must close with this one. Search adds each WindowSearch, and
		/// WindowSearch_Closing removes it again.
		/// </summary>
		private List<Window> listWindow;
		/// <summary>
		/// Registry subkey under HKEY_CURRENT_USER that holds the serialized configuration in the
		/// REG_CONFIG value.
		/// </summary>
		private const string REG_KEY = @"SOFTWARE\PSTReader";
		private const string REG_CONFIG = "Config";
		private const string REG_INIT = "Init";

		private Uri uriOpen;
		private Uri uriClose;
		private Uri uriSearch;
		
		/// <summary>
		/// Stored in Parameter.CommandId and cast back in CanExecute and Execute. Execute acts only
		/// on Open, ReOpen, Close and Search, while CanExecute enables any value without its own
		/// case.
		/// </summary>
		enum ToolbarCommand
		{
			Open,
			ReOpen,
			Close,
			Search,
			Capture,
			Print,
			ZoomIn,
			ZoomOut,
			Property
		}

		public MainWindow()
		{
			this.applicationConfig = new Config();
			this.RootFolders = new System.Collections.ObjectModel.ObservableCollection<RootFolderView>();
			this.listWindow = new List<Window>();

			this.uriOpen = new Uri("pack://application:,,,/Resources/Icons/folder_document.ico");
			this.uriClose = new Uri("pack://application:,,,/Resources/Icons/close.ico");
			this.uriSearch = new Uri("pack://application:,,,/Resources/Icons/magnifying_glass.ico");

			Loaded += MainWindow_Loaded;

			// The splash image is shown and this thread pauses before the XAML is loaded, so the
			// window is built only after both pauses have passed.
			var splash = new SplashScreen("Resources/1x/SplashScreen2.png");

			splash.Show(true);
			System.Threading.Thread.Sleep(2000);
			splash.Show(false);
			System.Threading.Thread.Sleep(500);

			InitializeComponent();

			// Caps the window to the desktop work area, so maximizing the window keeps it inside
			// that area.
			MaxHeight = SystemParameters.WorkArea.Height;
			MaxWidth = SystemParameters.WorkArea.Width;

			PreviewKeyDown += OnPreviewKeyDown;
			CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, OnShowSystemMenu, OnCanShowSystemMenu));

			Closing += MainWindow_Closing;
			Activated += MainWindow_Activated;

			this.windowUtil = new WindowUtil(this, this.paneControl);

			var themeDictionary = GetTheme.FindTheme("default");

			Resources.MergedDictionaries.Clear();
			Resources.MergedDictionaries.Add(themeDictionary);

			// Makes resource lookups, such as Properties.Resource strings, use the same culture as
			// the regional formatting.
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            // The panes are created in code and placed into paneControl's three children, so this
            // must run after InitializeComponent has created paneControl.
            this.treeView = new MessageTreeView();
            this.treeView.Background = System.Windows.Media.Brushes.Transparent;
            this.treeView.BorderBrush = System.Windows.Media.Brushes.Transparent;

            this.treeView.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(this.TreeView_SelectedItemChanged);

            this.messageItemView = new MessageItemView
            {
                View = null,
                Visibility = Visibility.Hidden
            };

            messageItemView.OnAddressClicked += MessageItemView_OnAddressClicked;
			messageItemView.OnHeaderDetailClicked += MessageItemView_OnHeaderDetailClicked;
			this.listView = new MessageListView();
			this.listView.Visibility = Visibility.Visible;
			this.listView.SelectionChanged += this.ListView_SelectedItemChanged;
			this.listView.ItemDoubleClicked += this.ListView_ItemDoubleClicked;

			this.paneControl.LeftPane.Children.Add(this.treeView);
			this.paneControl.CenterPane.Children.Add(this.listView);
			this.paneControl.RightPane.Children.Add(this.messageItemView);

			// Must run after listView exists, because LoadConfig may copy saved column widths into
			// it, and before the toolbar is built, because the history menu reads
			// applicationConfig.FileHistory.
			this.LoadConfig();

			listToolbar = new List<ToolbarItem>();

			toolbarItemOpen = CreateToolbarItem(uriOpen, Properties.Resource.Toolbar_Open
				, null, ToolbarCommand.Open, null, null);
			// The returned array becomes the Open button's drop-down. The toolbar has no buttons
			// yet, so the method's push into a DropDownButton is skipped here.
			toolbarItemOpen.Menu = UpdateFileHistoryMenu();
			listToolbar.Add(toolbarItemOpen);

			toolbarItemClose = CreateToolbarItem(uriClose, Properties.Resource.Toolbar_Close
				, null, ToolbarCommand.Close, null, null);
			listToolbar.Add(toolbarItemClose);

			toolbarItemSearch = CreateToolbarItem(uriSearch, Properties.Resource.Toolbar_Search
				, null, ToolbarCommand.Search, null, null);
			listToolbar.Add(toolbarItemSearch);

			this.toolbarControl.ToolbarItem = listToolbar.ToArray();

			// Runs again now that toolbarControl holds its buttons, so the history menu also
			// reaches the first DropDownButton.
			UpdateFileHistoryMenu();
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs the license check on a worker thread once the window is loaded. CanExecute and
			// LoadXstFile read the resulting LicenseStatus and LicenseType.
			Task.Run(() => LicenseValidator.CheckLicenseStatus());
		}

		private void MessageItemView_OnHeaderDetailClicked(object sender, RoutedEventArgs e)
		{
			// Opens the header dialog for the first property whose CsvId is "007d", with its Value
			// cast to string. Nothing opens if no property matches.
			var properties = e.OriginalSource as Property[];
			foreach (var item in properties)
			{
				if (item.CsvId == "007d")
				{
					var dlg = new DialogHeaderDetail();

					dlg.Header = (string)item.Value;
					dlg.Owner = this;
					dlg.ShowDialog();

					break;
				}
			}
		}

		private void MessageItemView_OnAddressClicked(object sender, RoutedEventArgs e)
		{
			var dlg = new DialogAddress();
			Hyperlink hyperlink;

			hyperlink = e.OriginalSource as Hyperlink;
			dlg.Owner = this;
			// The clicked Hyperlink's Tag is expected to carry the Recipient that the dialog
			// shows.
			dlg.Recipient = hyperlink.Tag as Recipient;
			dlg.ShowDialog();
		}

		private ToolbarItem[] UpdateFileHistoryMenu()
		{
			toolbarItemHistory = new List<ToolbarItem>();
			foreach (FileRecord fileRecord in this.applicationConfig.FileHistory)
			{
				// Each history entry reopens its file: the FileRecord travels as Parameter.Param,
				// and Execute's ReOpen case reads its FileName and Hash.
				var menuItem = CreateToolbarItem(uriOpen, Path.GetFileName(fileRecord.FileName), fileRecord.FileName, ToolbarCommand.ReOpen, fileRecord, null);
				this.toolbarItemHistory.Add(menuItem);
			}

			// Pushes the new menu into an already built toolbar, but only when its first button is
			// a DropDownButton.
			if (this.toolbarControl != null
				&& this.toolbarControl.Buttons.Count > 0
				&& this.toolbarControl.Buttons[0] is DropDownButton)
			{
				((DropDownButton)this.toolbarControl.Buttons[0]).SetDropDownMenu(this.toolbarItemHistory.ToArray());
			}

			return this.toolbarItemHistory.ToArray(); 
		}


		/// <summary>
		/// Creates a toolbar item whose Command is this window, so WPF calls CanExecute and Execute
		/// with the Parameter built here. The Parameter also points back to its item through Owner.
		/// </summary>
		private ToolbarItem CreateToolbarItem(Uri image, string title, string tooltip, object cmdId, object para, object tag)
		{
			var param = new Parameter();
			var item = new ToolbarItem();
			param.CommandId = cmdId;
			param.Owner = item;
			param.Param = para;

			item.Image = image;
			item.Title = title;
			item.Tooltip = tooltip;
			item.Command = this;
			item.CommandParameter = param;
			item.Tag = tag;
			return item;
		}

		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			// Without the ReOpen setting, every record is marked closed before saving, so no file
			// counts as open in the stored history.
			if (!Properties.Settings.Default.ReOpen)
			{
				foreach (FileRecord fileRecord in this.applicationConfig.FileHistory)
				{
					fileRecord.IsOpened = false;
				}
			}

			// Iterates a copy because each Close raises WindowSearch_Closing, which removes that
			// window from listWindow during the loop.
			foreach (var win in listWindow.ToArray())
			{
				win.Close();
			}

			// Saving runs after the child windows have closed, and temporary files are cleared
			// last.
			SaveConfig();

			FileFolder.ClearTempFiles();
		}

		private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (e.NewValue is FolderView)
			{
				// Messages are re-read from the file each time a folder is selected. The
				// collection is cleared first so that repeated selection does not duplicate
				// entries.
				var folderView = (FolderView)e.NewValue;
				var view = folderView.RootView.View;
				this.messageItemView.View = view;
				view.SelectedFolder = folderView;
				view.SetMessage(null);
				folderView.MessageViews.Clear();
				view.File.ReadMessages(folderView.Folder);
				folderView.UpdateMessageViews();
				// The list binds to the folder's MessageViews, which UpdateMessageViews filled
				// from the folder just read.
				this.listView.ItemsSource = view.SelectedFolder.MessageViews;
				if (string.IsNullOrWhiteSpace(folderView.RootView.Tooltip))
				{
					Title = Properties.Resource.Title ?? "";
				}
				else
				{
					Title = Properties.Resource.Title + " - " + folderView.RootView.Tooltip;
				}
			}
			else if (e.NewValue is RootFolderView)
			{
				// Selecting a file's root clears the list and hides the detail pane, because a
				// root folder supplies no messages here.
				var rootView = (RootFolderView)e.NewValue;
				this.messageItemView.Visibility = Visibility.Hidden;
				this.messageItemView.View = null;
				this.listView.ItemsSource = null;
				if (string.IsNullOrWhiteSpace(rootView.Tooltip))
				{
					Title = Properties.Resource.Title ?? "";
				}
				else
				{
					Title = Properties.Resource.Title + " - " + rootView.Tooltip;
				}
			}
		}

		/// <summary>
		/// Message details are read only when a message is selected. A read failure is shown and
		/// logged, and the message is still passed to SetMessage afterwards.
		/// </summary>
		private void ListView_SelectedItemChanged(object sender, SelectionChangedEventArgs e)
		{
			var message = (MessageView)this.listView.SelectedItem;
            if (this.treeView.SelectedItem != null && this.treeView.SelectedItem is FolderView)
            {
                var view = (treeView.SelectedItem as FolderView).RootView.View;
                if (message != null)
                {
                    try
                    {
                        view.File.ReadMessageDetails(message.Message);
                        this.messageItemView.ShowMessage(message);
                        this.messageItemView.Visibility = Visibility.Visible;
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.ToString(), PSTReader.Properties.Resource.ErrorReadingMessage);
                        EventLog.Error(exception, PSTReader.Properties.Resource.ErrorReadingMessage);
                    }
                    // This sets the view's current message, which ListView_ItemDoubleClicked later
                    // reads through CurrentMessage.
                    view.SetMessage(message);
                }
                else {
                    // When the selection becomes empty, the detail pane is hidden but the view
                    // keeps its last message.
                    this.messageItemView.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Ignores both arguments, so OnPreviewKeyDown can call it with nulls when Enter is
        /// pressed.
        /// </summary>
        private void ListView_ItemDoubleClicked(object sender, MouseButtonEventArgs e)
        {
            var message = (MessageView)this.listView.SelectedItem;
            if (this.treeView.SelectedItem != null && this.treeView.SelectedItem is FolderView)
            {
                var rootView = (treeView.SelectedItem as FolderView).RootView;
                if (message != null)
                {
                    try
                    {
                        rootView.File.ReadMessageDetails(message.Message);
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.ToString(), PSTReader.Properties.Resource.ErrorReadingMessage);
                        EventLog.Error(exception, PSTReader.Properties.Resource.ErrorReadingMessage);
                    }

                    var view = new View();
                    var win = new WindowMessage();
                    win.Owner = this;
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    win.View = view;

                    // Builds the new window's message from the root view's CurrentMessage, which
                    // the selection handler sets, rather than from the local message, and then
                    // shows it in a separate View.
                    var msg = new MessageView(rootView.View.CurrentMessage.Message);
                    view.SetMessage(msg);
                    win.Show();
                }
            }
        }

        #region ICommand members

        #region Property - ICommand.CanExecute

        /// <summary>
        /// 수행 가능 여부를 리턴
        /// </summary>
        public bool CanExecute(object parameter)
		{
			// A null parameter disables the item. Any other parameter is expected to be a
			// Parameter whose CommandId is a ToolbarCommand.
			if (parameter == null) return false;
			var commandId = (ToolbarCommand)(parameter as Parameter).CommandId;

			bool isEnabled = false;
			switch(commandId)
			{
				// Open and ReOpen are enabled when the license status has either the Verified or
				// the DemoVersion flag, for example DemoVersion alone gives true.
				case ToolbarCommand.Open:
				case ToolbarCommand.ReOpen:
					if (LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.Verified)
						|| LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.DemoVersion))
					{
						isEnabled = true;
					}
					else
					{
						isEnabled = false;
					}

                    break;
				case ToolbarCommand.Close:
                    // Close is enabled only while a file's root node is selected in the tree,
                    // because Execute casts the selected item to RootFolderView.
                    if (this.treeView.SelectedItem != null && this.treeView.SelectedItem is RootFolderView)
                    {
                        isEnabled = true;
                    }
                    break;
				case ToolbarCommand.Search:
                    if (LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.Verified)
						|| LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.DemoVersion))
					{
						isEnabled = CanSearch();
					}
                    else
                    { 
                        isEnabled = false;
					}
					break;
				default:
					isEnabled = true;
					break;
			}
            return isEnabled;
		}
		#endregion

		#region Event - ICommand.CanExecuteChanged

		/// <summary>
		/// 수행 가능 여부가 갱신되면 발생하는 이벤트
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			// Tied to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute for the
			// toolbar items whenever it requeries commands, for instance after input or focus
			// changes.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}
		#endregion

		#region Method - ICommand.Execute

		void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
			// reads the actual key in both cases.
			var key = e.Key == Key.System ? e.SystemKey : e.Key;

			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				switch (key)
				{
					case Key.F:
						if (CanSearch())
						Search();
						return;
				}
			}

			// This checks the live keyboard state rather than e.Key. While Enter is held, the
			// selected message opens in its own window.
			if (Keyboard.IsKeyDown(Key.Enter))
			{
				ListView_ItemDoubleClicked(null, null);
			}
		}

		public void Execute(object parameter)
		{
			FileRecord fileRecord = null;

			if (parameter == null)
				return;

			var param = parameter as Parameter;
			var commandId = (ToolbarCommand)param.CommandId;

			// Only ReOpen items carry a FileRecord. For the other commands fileRecord stays null.
			if(param.Param != null && param.Param is FileRecord)
			{
				fileRecord = (FileRecord)param.Param;
			}

            switch (commandId)
            {
				case ToolbarCommand.Open:
					string fileName = FileFolder.OpenFileDialog(null, Properties.Resource.OpenPstFile, "*.pst", Properties.Resource.OpenPstFileParam, true);

					if (fileName != null && File.Exists(fileName))
					{
						// A file that another process holds open, or that cannot be opened
						// exclusively, is refused with an error before any parsing.
						if (IsFileLocked(fileName))
						{
							MessageBox.Show(PSTReader.Properties.Resource.ErrorFileInUse
								, PSTReader.Properties.Resource.TitleFileInUse
								, MessageBoxButton.OK, MessageBoxImage.Error);
							break;
						}

						var xstFile = new XstFile(fileName);

						// Passes 0 as the restored hash, so a password-protected file opened this
						// way always goes through the password prompt.
						LoadXstFile(xstFile, 0);
					}
					break;
				case ToolbarCommand.ReOpen:
					{
						if (IsFileLocked(fileRecord.FileName))
						{
							MessageBox.Show(PSTReader.Properties.Resource.ErrorFileInUse
								, PSTReader.Properties.Resource.TitleFileInUse
								, MessageBoxButton.OK, MessageBoxImage.Error);
							break;
						}
						var xstFile = new XstFile(fileRecord.FileName);

						// Passes the saved hash, so a protected file whose stored hash matches
						// skips the prompt.
						LoadXstFile(xstFile, fileRecord.Hash);
					}
					break;
				case ToolbarCommand.Close:
					{
						// Removes the file from the config first, by the FileName of the selected
						// root, and then removes its node from the tree.
						this.applicationConfig.CloseFile(((RootFolderView)this.treeView.SelectedItem).File.FileName);
						RootFolders.Remove((RootFolderView)this.treeView.SelectedItem);
					}
					break;
				case ToolbarCommand.Search:
					{
						Search();			
					}
					break;
            }
		}

		void Search()
		{
			WindowSearch windowSearch = new WindowSearch();
			// The selected tree item becomes the search target. CanSearch allows this only for a
			// FolderView.
			windowSearch.TargetFolder = (IFolder)this.treeView.SelectedItem;

			windowSearch.Show();
			// Registered after Show, so the window leaves listWindow when it closes and is closed
			// along with the main window.
			windowSearch.Closing += WindowSearch_Closing;
			listWindow.Add(windowSearch);
		}
		private void WindowSearch_Closing(object sender, CancelEventArgs e)
		{
			listWindow.Remove((Window)sender);
		}

		#endregion
		bool CanSearch()
		{
			// Returns true only when a FolderView is selected. A selected RootFolderView fails the
			// first test, and a null selection fails both.
			if (this.treeView.SelectedItem != null && !(this.treeView.SelectedItem is RootFolderView))
			{
				if (this.treeView.SelectedItem is FolderView || this.treeView.SelectedItem is RootFolderView)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the new history record, or null when the folder tree cannot be read, the
		/// password is refused, or the license test fails.
		/// </summary>
		FileRecord LoadXstFile(XstFile xstFile, uint restoredHash)
		{
			DialogPassword dlg = null;

            var xst = xstFile.ReadXstProperties();
            var rootFolder = xstFile.ReadFolderTree();

            if (rootFolder == null)
            {
                MessageBox.Show(PSTReader.Properties.Resource.ErrorVersionErrorDesc
                    , PSTReader.Properties.Resource.ErrorVersionErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            // A prompt is needed only when the file has a password hash that differs from the
            // restored one. For example, a hash of 0 skips this block, and a ReOpen whose stored
            // hash matches also skips it.
            if (xst.PasswordHash != 0 && xst.PasswordHash != restoredHash)
            {
                // Passes only when the status is Verified and also carries DemoVersion or the
                // license type is Personal. Verified with Personal passes, while DemoVersion
                // without Verified is refused.
                if (!LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.Verified) 
						|| (!LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.DemoVersion) 
						&& !LicenseValidator.LicenseType.HasFlag(LicenseType.Personal)))
                {
                    MessageBox.Show(PSTReader.Properties.Resource.ErrorPwPstIsNotSupportedDesc
                        , PSTReader.Properties.Resource.ErrorPwPstIsNotSupportedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                dlg = new DialogPassword();
                dlg.FileName = xstFile.FileName;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Topmost = true;
                dlg.Owner = this;

                if (!dlg.ShowDialog().GetValueOrDefault())
                {
                    return null;
                }

                // The entered password is accepted only if its hash equals the one stored in the
                // file.
                if (dlg.PasswordHash != xst.PasswordHash)
                {
                    MessageBox.Show(PSTReader.Properties.Resource.ErrorInvalidPasswordDesc
                        , PSTReader.Properties.Resource.ErrorInvalidPasswordTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }

            // Repeats the license test for every protected file, including one accepted through
            // the restored hash without a prompt. Failing here returns null without a message.
            if (xst.PasswordHash != 0)
            {
                if (!LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.Verified)
                        || (!LicenseValidator.LicenseStatus.HasFlag(LicenseStatus.DemoVersion)
                        && !LicenseValidator.LicenseType.HasFlag(LicenseType.Personal)))
                {
                    return null;
                }
            }

            var view = new View();
            view.Clear();
            view.File = xstFile;
            var rootFolderView = new RootFolderView(view);
            view.UpdateFolderViews(rootFolder, rootFolderView);
            rootFolderView.FolderViews = view.RootFolderViews;
            this.RootFolders.Add(rootFolderView);
            // Resetting ItemsSource to null first makes the tree rebind to RootFolders.
            this.treeView.ItemsSource = null;
            this.treeView.ItemsSource = this.RootFolders;
            this.messageItemView.View = view;

            var fileRecord = new FileRecord();
            fileRecord.FileName = xstFile.FileName;
            fileRecord.DisplayName = xst.DisplayName;
            fileRecord.LastUpdate = DateTime.Now;

			// Keeps the hash in history only when the user chose to save the password, or when a
			// hash was already restored. Otherwise the record's Hash is not set here.
			if (dlg?.IsSavePassword == true || restoredHash != 0)
				fileRecord.Hash = xst.PasswordHash;

            // Adds the file to history and saves right away, then rebuilds the drop-down so the
            // new entry appears.
            applicationConfig.AddFile(fileRecord);
            SaveConfig();			
            UpdateFileHistoryMenu();

			return fileRecord;
        }
        #endregion
        /// <summary>
        /// Returns true when the registry read and merge succeed or when the key does not exist,
        /// and false only when an exception is logged.
        /// </summary>
        private bool LoadConfig()
		{
			string json = null;

			try
			{
				Config userConfig = null;
				using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REG_KEY, false))
				{
					if (regKey != null)
					{
						json = regKey?.GetValue(REG_CONFIG) as string;
						userConfig = JsonSerializer.Deserialize<Config>(json);
						// Saved column widths go straight to the list only while the in-memory
						// config has no column settings.
						if (applicationConfig.ColumnsConfig == null) listView.ColumnsWidth = userConfig?.ColumnsConfig;
					}
				}

				// The stored config is merged in only when a non-empty JSON string was read.
				if (applicationConfig != null && !string.IsNullOrEmpty(json))
				{
					applicationConfig.Merge(userConfig);
				}

				return true;
			}
			catch (Exception ex)
			{
				EventLog.Error(ex, "Failed to load configuration.");
			}

			return false;
		}

		private void OpenLastOpenedFiles()
		{
			// Iterates a snapshot because each LoadXstFile adds a record to FileHistory while the
			// loop runs.
			var history = applicationConfig.FileHistory.ToArray();

			if (Properties.Settings.Default.ReOpen)
			{
				foreach (var f in history)
				{
					// Reopens only records marked open whose file still exists, passing their
					// saved hash.
					if (f.IsOpened && File.Exists(f.FileName))
					{
						var xstFile = new XstFile(f.FileName);
						LoadXstFile(xstFile, f.Hash);
					}
				}
			}
		}

        private void SaveConfig()
        {
			string json;
			RegistryKey regKey = null;

			// Merges the stored registry config into the in-memory one before writing, and then
			// records the list's current column widths.
			LoadConfig();
			applicationConfig.ColumnsConfig = listView.ColumnsWidth;

			try
            {
                if (applicationConfig != null)
                {
                    json = JsonSerializer.Serialize<Config>(applicationConfig);
					// Opens the key for writing, or creates it when it is missing. The finally
					// block disposes whichever key was obtained.
					regKey = Registry.CurrentUser.OpenSubKey(REG_KEY, true);

                    if (regKey == null)
					{
						regKey = Registry.CurrentUser.CreateSubKey(REG_KEY, true);
					}

                    if (regKey != null)
					{
						regKey.SetValue(REG_CONFIG, json);
					}
				}
			}
            catch (Exception ex)
            {
                EventLog.Error(ex, "Failed to save configuration.");
            }
			finally
			{
				if (regKey != null)
					regKey.Dispose();
			}
		}

        private void ResetConfig()
        {
            string json;
            RegistryKey regKey = null;

            // Replaces the whole configuration, file history included, with a new Config and
            // writes it over the stored value. The caller then rebuilds the history menu.
            applicationConfig = new Config();

            try
            {
                if (applicationConfig != null)
                {
                    json = JsonSerializer.Serialize<Config>(applicationConfig);
                    regKey = Registry.CurrentUser.OpenSubKey(REG_KEY, true);

                    if (regKey == null)
                        regKey = Registry.CurrentUser.CreateSubKey(REG_KEY, true);

                    if (regKey != null)
                        regKey.SetValue(REG_CONFIG, json);
                }
            }
            catch (Exception ex)
            {
                EventLog.Error(ex, "Failed to reset configuration.");
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();
            }
        }

        private bool IsFileLocked(string fileName)
		{// Optimization: return false if there is no exception of if the file can be opened
			try
			{
				var file = new FileInfo(fileName);

				// Asks for exclusive access with FileShare.None, so the open fails while any other
				// handle to the file is open.
				using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
				{
					stream.Close();
				}
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}

			//file is not locked
			return false;
		}

		void UpdateTitlebarButtons()
		{
			// Shows Restore while maximized and Maximize otherwise. Window_StateChanged and
			// activation call this to keep the custom title-bar buttons in step with the state.
			if (WindowState == WindowState.Maximized)
			{
				Restore.Visibility = Visibility.Visible;
				Maximize.Visibility = Visibility.Collapsed;
			}
			else
			{
				Restore.Visibility = Visibility.Collapsed;
				Maximize.Visibility = Visibility.Visible;
			}
		}

		private void MainWindow_Activated(object sender, EventArgs e)
		{
			UpdateTitlebarButtons();
			
			// Past a fixed cutoff the window shows an expiry warning and closes instead of
			// reopening files.
			if (DateTime.Now > new DateTime(2025, 12, 31))
			{
				MessageBox.Show(PSTReader.Properties.Resource.ErrorExpiredMessage
						, PSTReader.Properties.Resource.ErrorExpiredTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
				base.Close();
				return;
			}
			else
			{
				// Unsubscribed first: a dialog shown while reopening activates the window again.
				Activated -= MainWindow_Activated;
				// Runs once, on the first activation that passes the cutoff check, so files are
				// reopened only after the window is shown.
				OpenLastOpenedFiles();
			}
		}

		private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Handles the custom title bar: a left double click toggles between maximized and
			// normal, and a single left press drags the window unless it is maximized.
			if (WindowState == WindowState.Maximized)
			{
				if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
				{
					SystemCommands.RestoreWindow(this);
				}
			}
			else if (WindowState == WindowState.Normal)
			{
				if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
				{
					SystemCommands.MaximizeWindow(this);
				}
				else if (e.ChangedButton == MouseButton.Left)
				{
					DragMove();
				}
			}
			else
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					DragMove();
				}
			}
		}

		private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
		{
			// Minimizing is allowed for every ResizeMode except NoResize, while maximize and
			// restore need CanResize or CanResizeWithGrip.
			e.CanExecute = ResizeMode != ResizeMode.NoResize;
		}

		private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (this.ResizeMode == ResizeMode.CanResize) || (this.ResizeMode == ResizeMode.CanResizeWithGrip);
		}

		private void OnCanShowSystemMenu(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		private void OnCloseWindow(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.CloseWindow(this);
		}

		private void OnMaximizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			// Acts on the application's main window rather than on this instance.
			App.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
		}

		private void OnMinimizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			App.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
		}

		private void OnRestoreWindow(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.RestoreWindow(this);
		}

		private void OnShowSystemMenu(object sender, ExecutedRoutedEventArgs e)
		{
			// The system-menu command opens the About button's context menu below that button.
			this.About.ContextMenu.PlacementTarget = this.About;
			this.About.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			this.About.ContextMenu.IsOpen = true;
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
			this.UpdateTitlebarButtons();
		}

		private void MenuItemAbout_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new DialogAbout();
			dlg.Owner = this;

			dlg.ShowDialog();
		}

		private void MenuItemSetting_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new DialogSetting(this);
			dlg.Owner = this;

			dlg.ShowDialog();

			// If the settings dialog asked for a reset, the stored configuration is replaced and
			// the history drop-down is rebuilt from the empty history.
			if (dlg.IsResetRecords)
			{
				ResetConfig();
                UpdateFileHistoryMenu();
            }
        }
	}
}
