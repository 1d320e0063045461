/*
 * A search window that filters messages from a mail folder tree on a background task while every
 * UI update and message read goes back through the Dispatcher. A click on Search reads the form
 * into a SearchParam and stores it in application settings, then runs Search on a task, which
 * walks the target folder and, if recursive, its subfolders through SearchFolder. Each message
 * passes through PropertyHitTest, and hits are added to FoundMessages, which the list shows. A
 * CancellationTokenSource that is replaced on each run stops the walk, and stopEvent is set when a
 * run ends.
 */
using Microsoft.Win32;
using PSTReader.Common;
using PSTReader.Views;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PSTReader
{
	/// <summary>
	/// SearchWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class WindowSearch : Window, IDisposable
	{
		/// <summary>
		/// Holds one set of search criteria. Each text field's setter splits its value on single
		/// spaces into tokens and sets the matching Has flag, so the IsContain methods only ever
		/// see the tokens from the last assignment.
		/// </summary>
		public class SearchParam
		{
			public bool HasFrom = false;
			string _from = null;
			string[] _fromArgs = null;
			public bool HasTo = false;
			string _to = null;
			string[] _toArgs = null;
			public bool HasCc = false;
			string _cc = null;
			string[] _ccArgs = null;
			public bool HasSubject = false;
			string _subject = null;
			string[] _subjectArgs = null;
			public bool HasBody = false;
			string _body = null;
			string[] _bodyArgs = null;

			public bool IsRecursive = false;
			public bool IsPeriod = false;
			public DateTime? StartDate = null;
			public DateTime? EndDate = null;
			public bool IsSearchAND = false;
			public bool? HasAttachment = null;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			bool IsContainToken(string target, string[] tokens)
			{
				if (string.IsNullOrWhiteSpace(target)) return false;
				if (tokens == null || tokens.Length == 0) return false;

				if (IsSearchAND)
				{
					bool result = true;
					foreach (string token in tokens)
					{
						if (string.IsNullOrWhiteSpace(token)) continue;
						if (target.IndexOf(token, IsIgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture) == -1)
						{
							result = false;
							break;
						}
					}
					return result;
				}
				else if (IsSearchOR)
				{
					bool result = false;
					foreach (string token in tokens)
					{
						if (string.IsNullOrWhiteSpace(token)) continue;
						if (target.IndexOf(token, IsIgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture) >= 0)
						{
							result = true; break;
						}
					}
					return result;
				}
				return false;
			}

			public string From
			{
				get => _from;
				set
				{
					_from = value;

					// A whitespace-only value counts as no criterion, so the field is left out of
					// the hit test entirely.
					HasFrom = !string.IsNullOrWhiteSpace(value);
					if (HasFrom)
						_fromArgs = value?.Split(' ');
					else
						_fromArgs = null;
				}
			}
			public string[] FromArgs { get => _fromArgs; }
			public bool IsContainFrom(string target)
			{
				return IsContainToken(target, _fromArgs);
			}
			public string To
			{
				get => _to;
				set
				{
					_to = value;

					HasTo = !string.IsNullOrWhiteSpace(value);
					if (HasTo)
						_toArgs = value?.Split(' ');
					else
						_toArgs = null;
				}
			}
			public string[] ToArgs { get => _toArgs; }
			public bool IsContainTo(string target)
			{
				return IsContainToken(target, _toArgs);
			}
			public string Cc
			{
				get => _cc;
				set
				{
					_cc = value;

					HasCc = !string.IsNullOrWhiteSpace(value);
					if (HasCc)
						_ccArgs = value?.Split(' ');
					else
						_ccArgs = null;
				}
			}
			public string[] CcArgs { get => _ccArgs; }
			public bool IsContainCc(string target)
			{
				return IsContainToken(target, _ccArgs);
			}
			public string Subject
			{
				get => _subject;
				set
				{
					_subject = value;

					HasSubject = !string.IsNullOrWhiteSpace(value);
					if (HasSubject)
						_subjectArgs = value?.Split(' ');
					else
						_subjectArgs = null;
				}
			}
			public string[] SubjectArgs { get => _subjectArgs; }
			public bool IsContainSubject(string target)
			{
				return IsContainToken(target, _subjectArgs);
			}
			public string Body
			{
				get => _body;
				set
				{
					_body = value;

					HasBody = !string.IsNullOrWhiteSpace(value);
					if (HasBody)
						_bodyArgs = value?.Split(' ');
					else
						_bodyArgs = null;
				}
			}
			public string[] BodyArgs { get => _bodyArgs; }
			public bool IsContainBody(string target)
			{
				return IsContainToken(target, _bodyArgs);
			}
			/// <summary>
			/// Derived from IsSearchAND, so OR and AND can never both be set; the same switch
			/// decides how tokens within one field combine and how the fields combine.
			/// </summary>
			public bool IsSearchOR
			{
				get => !IsSearchAND;
			}

			public bool ImportanceLow = true;
			public bool ImportanceNormal = true;
			public bool ImportanceHigh = true;

			public bool IsIgnoreCase = true;
		}

		public ObservableCollection<MessageView> FoundMessages { get; set; }
		public bool IsRunning { get; set; }
		/// <summary>
		/// Counts messages visited across the whole run and drives the progress bar; it is
		/// incremented on the search task and read inside Dispatcher callbacks.
		/// </summary>
		public int SearchIndex;
		public int FoundCount;

		/// <summary>
		/// Reset when a search starts and set when Search finishes, whether the search completed,
		/// was cancelled or failed.
		/// </summary>
		ManualResetEventSlim stopEvent = new ManualResetEventSlim(false);
		/// <summary>
		/// Replaced with a new source on each search; Search and SearchFolder poll it between
		/// messages and between subfolders.
		/// </summary>
		CancellationTokenSource cancellationToken;
		/// <summary>
		/// Mirrors the ThreadCount registry value; null means the value is absent and leads
		/// SaveSearchParameters to delete it.
		/// </summary>
		int? THREAD_COUNT = null;
		int ThreadCount = 0;
		string REG_KEY = @"SOFTWARE\PSTReader";
		string REG_FROM = "From";
		string REG_TO = "To";
		string REG_CC = "Cc";
		string REG_SUBJECT = "Subject";
		string REG_BODY = "Body";
		string REG_SEARCHPARAM = "Attachment";
		string REG_THREADCOUNT = "ThreadCount";

		public WindowSearch()
		{
			IsRunning = false;
			ThreadCount = 0;
			FoundMessages = new ObservableCollection<MessageView>();
			InitializeComponent();
			// Must follow InitializeComponent because it writes the saved criteria straight into
			// the controls.
			LoadSearchParameters();

			Title = PSTReader.Properties.Resource.TitleSearch;

			// Each combo box keeps its own input history under the same registry key, one value
			// name per field.
			comboBoxFrom.Load(REG_KEY, REG_FROM);
			comboBoxTo.Load(REG_KEY, REG_TO);
			comboBoxCc.Load(REG_KEY, REG_CC);
			comboBoxSubject.Load(REG_KEY, REG_SUBJECT);
			comboBoxBody.Load(REG_KEY, REG_BODY);

			ResourceDictionary theme = PSTReader.WPF.GetTheme.FindTheme("default");
			Resources.MergedDictionaries.Clear();
			Resources.MergedDictionaries.Add(theme);

			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
			this.Closing += SearchWindow_Closing;

			
			UpdateButtons();

			messageListView.ItemsSource = FoundMessages;
			messageListView.IsFolderNameVisible = true;
			messageListView.ItemDoubleClicked += ListView_ItemDoubleClicked;

			// イベントハンドラ登録
			PreviewKeyDown += HandleEsc;
		}

		/// <summary>
		/// Reads the selected message's details and opens it in its own window owned by this one.
		/// If reading fails, the error is shown and logged, but the window still opens with
		/// whatever was loaded.
		/// </summary>
		void ListView_ItemDoubleClicked(object sender, MouseButtonEventArgs e)
		{
			var mv = (MessageView)messageListView.SelectedItem;

			if (mv != null)
			{
				try
				{
					mv.Message.Folder.XstFile.ReadMessageDetails(mv.Message);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.ToString(), PSTReader.Properties.Resource.ErrorReadingMessage);

					PSTReader.Tools.EventLog.Error(ex, PSTReader.Properties.Resource.ErrorReadingMessage);
				}

				var view = new PSTReader.Views.View();
				var win = new PSTReader.WindowMessage();
				win.Owner = this;
				win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				win.View = view;
				var msg = new MessageView(mv.Message);
				view.SetMessage(msg);
				win.Show();
			}
		}

		public void Dispose()
		{
			if (cancellationToken != null)
				cancellationToken.Dispose();
		}

		private void SearchWindow_Closing(object sender, CancelEventArgs e)
		{
			// Closing is refused while a search runs; the current criteria are saved first so they
			// survive even though the window stays open.
			if (IsRunning)
			{
				SaveSearchParameters();
				MessageBox.Show(PSTReader.Properties.Resource.SearchIsStillRunning, PSTReader.Properties.Resource.Searching, MessageBoxButton.OK, MessageBoxImage.Information);
				e.Cancel = true;
				return;
			}
			else
			{
				e.Cancel = false;
			}

		}

		private IFolder _targetFolder;
		public IFolder TargetFolder
		{
			get => _targetFolder;
			// Changing the folder restarts the visit and hit counters at zero.
			set
			{
				_targetFolder = value;
				SearchIndex = 0;
				FoundCount = 0;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool PropertyHitTest(IFolder folder, MessageView mv, SearchParam searchParam)
		{
			// The return value is discarded: the call is made to fill Message.PlainTextBody, which
			// the body checks below fall back on.
			if (!string.IsNullOrEmpty(searchParam.Body)) GetBody(mv);

			// A null bound is open, so with only StartDate set every later message passes. Both
			// bounds are inclusive.
			if (searchParam.IsPeriod)
			{
				// is later than StartDate ?
				if (searchParam.StartDate != null)
				{
					if (mv.Date < searchParam.StartDate) return false;
				}
				// is earlier than EndDate ?
				if (searchParam.EndDate != null)
				{
					if (mv.Date > searchParam.EndDate) return false;
				}
			}
			// Each importance checkbox excludes its level when unchecked; importance values other
			// than these three always pass.
			if (mv.Importance == PSTReader.MessageImportance.Low && !searchParam.ImportanceLow)
				return false;
			if (mv.Importance == PSTReader.MessageImportance.Normal && !searchParam.ImportanceNormal)
				return false;
			if (mv.Importance == PSTReader.MessageImportance.High && !searchParam.ImportanceHigh)
				return false;
			// HasAttachment null accepts both kinds of message; true or false demands a match.
			if (searchParam.HasAttachment == true && !mv.HasAttachment)
				return false;
			if (searchParam.HasAttachment == false && mv.HasAttachment)
				return false;

			if (!searchParam.HasSubject && !searchParam.HasFrom && !searchParam.HasTo && !searchParam.HasCc && !searchParam.HasBody)
				// 検索文字列のどれもがなければヒットしたものと見なす
				return true;

			// Search AND
			if (searchParam.IsSearchAND == true)
			{
				// Under AND a field left blank is treated as satisfied. The body matches on either
				// the stored Body or the extracted plain text, so HTML and RTF bodies can still be
				// found.
				if ((!searchParam.HasSubject || (searchParam.HasSubject && searchParam.IsContainSubject(mv.Subject))) &&
					(!searchParam.HasFrom || (searchParam.HasFrom && searchParam.IsContainFrom(mv.From))) &&
					(!searchParam.HasTo || (searchParam.HasTo && searchParam.IsContainTo(mv.To))) &&
					(!searchParam.HasCc || (searchParam.HasCc && searchParam.IsContainCc(mv.Cc))) &&
					(!searchParam.HasBody || (searchParam.HasBody && (searchParam.IsContainBody(mv.Body) || searchParam.IsContainBody(mv.Message.PlainTextBody)))))
					return true;
				else
					return false;
			}
			else // Search OR
			{
				// Searh OR
				if ((searchParam.HasSubject && searchParam.IsContainSubject(mv.Subject)) ||
					(searchParam.HasFrom && searchParam.IsContainFrom(mv.From)) ||
					(searchParam.HasTo && searchParam.IsContainTo(mv.To)) ||
					(searchParam.HasCc && searchParam.IsContainCc(mv.Cc)) ||
					(searchParam.HasBody && (searchParam.IsContainBody(mv.Body) || searchParam.IsContainBody(mv.Message.PlainTextBody))))
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// Runs on a worker task. The parameters are read from the form through the Dispatcher, the
		/// histories and counters are reset on the UI thread, and then the folder tree is walked on
		/// this thread.
		/// </summary>
		public void Search()
		{
			var param = SaveSearchParameters();

			ThreadCount = 0;

			Dispatcher.Invoke(() =>
			{
				param.IsRecursive = checkRecursiveSearch.IsChecked.Value;

				if (param.IsRecursive)
					progressBar.Maximum = TargetFolder.TotalContentCount;
				else
					progressBar.Maximum = TargetFolder.ContentCount;
				progressBar.Foreground = System.Windows.Media.Brushes.PowderBlue;

				comboBoxFrom.Entered();
				comboBoxTo.Entered();
				comboBoxCc.Entered();
				comboBoxSubject.Entered();
				comboBoxBody.Entered();
				comboBoxFrom.Save(REG_KEY, REG_FROM);
				comboBoxTo.Save(REG_KEY, REG_TO);
				comboBoxCc.Save(REG_KEY, REG_CC);
				comboBoxSubject.Save(REG_KEY, REG_SUBJECT);
				comboBoxBody.Save(REG_KEY, REG_BODY);

				FoundMessages.Clear();
				SearchIndex = 0;
				FoundCount = 0;

				textBlockFoundCount.Text = "";
				textBlockProgress.Text = "";
			});

			try
			{
				// Starts with IsThread false, so this walk does not touch ThreadCount.
				SearchFolder(TargetFolder, param, false);
			}
			catch (Exception ex)
			{
				// A failed search is reported, and the window is still released below.
				PSTReader.Tools.EventLog.Error(ex, PSTReader.Properties.Resource.ErrorReadingMessage);
				Dispatcher.Invoke(() => MessageBox.Show(ex.ToString(), PSTReader.Properties.Resource.ErrorReadingMessage));
			}

			Dispatcher.Invoke(() =>
			{
				// After a cancel the bar stays where it stopped; otherwise it is filled to 100%
				// even if fewer messages were visited than the folder counts reported.
				if (!cancellationToken.IsCancellationRequested)
				{
					progressBar.Value = progressBar.Maximum;
					textBlockProgress.Text = $"{progressBar.Maximum}/{progressBar.Maximum} (100.00%)";
				}

				IsRunning = false;
				UpdateButtons();
			});

			// Signals completion only after IsRunning has been cleared on the UI thread.
			stopEvent.Set();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SearchFolder(IFolder folder, SearchParam param, bool IsThread)
		{
			int count = folder.MessageViews.Count;

			Thread.Sleep(1);

			if (folder.Folder != null)
			{
				Dispatcher.Invoke(() =>
				{
					folder.Folder.XstFile.ReadMessages(folder.Folder);
					folder.UpdateMessageViews();
				});

				for (int idx = 0; idx < folder.MessageViews.Count; idx++)
				{
					SearchIndex++;

					// Invoke blocks until the callback has run, so the captured idx still holds
					// the current index. With SearchIndex 250 and Maximum 1000 the text reads
					// "250/1,000  (25.00%)".
					Dispatcher.Invoke(() =>
					{
						if (PropertyHitTest(folder, folder.MessageViews[idx], param))
						{
							FoundMessages.Add(folder.MessageViews[idx]);
							++FoundCount;
						}

						progressBar.Value = SearchIndex;
						textBlockProgress.Text = $"{SearchIndex:#,0}/{progressBar.Maximum:#,0}  ({100.0 * SearchIndex / progressBar.Maximum:0.00}%)";
						textBlockFoundCount.Text = $"{FoundCount:#,0}";
					});

					// Cancellation takes effect after the current message; the partial results
					// stay in the list.
					if (cancellationToken.IsCancellationRequested)
						break;
					// Sleeps for 1 ms after every tenth message (idx 0, 10, 20 and so on) to yield
					// the CPU.
					if (idx % 10 == 0)
						Thread.Sleep(1);
				}
			}
			if (param.IsRecursive)
			{
				foreach (var v in folder.FolderViews)
				{
					if (cancellationToken.IsCancellationRequested)
						break;
					SearchFolder(v, param, false);
					Thread.Sleep(1);
				}
			}
			Thread.Sleep(1);
			if (IsThread)
				Interlocked.Decrement(ref ThreadCount);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		string GetBody(MessageView mv)
		{
			if (mv.Message.PlainTextBody != null)
				return mv.Message.PlainTextBody;

			string plain = null;
			PSTReader.PST.XstFile file;
			// The file is taken from the search root, which must be either a RootFolderView or a
			// FolderView; any other IFolder makes the cast throw.
			if (TargetFolder is PSTReader.Views.RootFolderView)
			{
				file = ((PSTReader.Views.RootFolderView)TargetFolder).File;
			}
			else
			{
				file = ((PSTReader.Views.FolderView)TargetFolder).RootView.File;
			}

			if (!mv.Message.IsDetailRead)
				file.ReadMessageDetails(mv.Message);

			if (mv.Message.IsBodyHtml)
			{
				var html = mv.Message.GetBodyAsHtmlString();
				plain = HtmlToPlainText(html);
			}
			else if (mv.Message.IsBodyRtf)
			{
				// uiスレッドからのアクセスならエラーにならない
				Dispatcher.Invoke(() =>
				{
					var richTextBox = new RichTextBox();
					richTextBox.Document = mv.Message.GetBodyAsFlowDocument();
					var range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
					plain = range.Text;
				});
			}
			else if (mv.Message.IsBodyText)
			{
				plain = mv.Message.Body;
			}
			else
			{
				plain = null;
			}
			mv.Message.PlainTextBody = plain;

			return plain;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static private string HtmlToPlainText(string html)
		{
			// Order matters. Whitespace between tags is collapsed, then <br> becomes a line break,
			// then the remaining tags are removed, and only then are entities decoded. If tags were
			// stripped first, the line breaks would be lost; if entities were decoded first, an
			// encoded "<" in the text would be taken for a tag.
			Regex REGEX_BR = new(@"<(br|BR)\s{0,1}\/{0,1}>", RegexOptions.Multiline);
			// Matches "<br>", "<br/>", "<br />" and "<BR>". With Multiline, a "<" left unclosed on
			// a line is removed up to the end of that line.
			Regex REGEX_TAG = new(@"<[^>]*(>|$)", RegexOptions.Multiline);
			// Example: "</p>\r\n  <p>" becomes "</p><p>", because \W matches whitespace as well as
			// punctuation.
			Regex REGEX_TAG2 = new(@"(>|$)(\W|\n|\r)+<", RegexOptions.Multiline);

			var text = html;
			text = REGEX_TAG2.Replace(text, "><");
			//Remove tag whitespace/line breaks
			text = REGEX_BR.Replace(text, Environment.NewLine);
			//Replace <br /> with line breaks
			text = REGEX_TAG.Replace(text, string.Empty);
			//Remove any tags
			text = WebUtility.HtmlDecode(text);
			//Decode html specific characters
			return text;
		}
		/// <summary>
		/// Sets IsRunning and the buttons before the task starts, and creates the new token source
		/// before Search can read it. The previous source is disposed only here or in Dispose.
		/// </summary>
		private void ButtonOK_Click(object sender, RoutedEventArgs e)
		{
			IsRunning = true;
			UpdateButtons();
			stopEvent.Reset();

			if (cancellationToken != null)
				cancellationToken.Dispose();

			cancellationToken = new CancellationTokenSource();
			Task.Run(() => { Search(); });
		}

		private void ButtonCancel_Click(object sender, RoutedEventArgs e)
		{
			// Only requests a stop; IsRunning is cleared when Search returns.
			cancellationToken.Cancel();
		}

		public void UpdateButtons()
		{
			// Without a Per5user or Trial license, case sensitivity and AND mode are locked, and
			// the window falls back to OR.
			var isLicense = LicenseValidator.LicenseType.HasFlag(LicenseType.Per5user) || LicenseValidator.LicenseType.HasFlag(LicenseType.Trial);

			buttonSearch.IsEnabled = !IsRunning;
			buttonCancel.IsEnabled = IsRunning;

			checkBoxIgnoreCase.IsEnabled = isLicense;
			radioButtonOR.IsEnabled = isLicense;
			radioButtonAND.IsEnabled = isLicense;

			if (!isLicense)
				radioButtonOR.IsChecked = true;
		}

		private void LoadSearchParameters()
		{
			var param = Properties.Settings.Default.SearchParam;
			try
			{
				// IncludeFields is needed because the flags and dates are public fields rather
				// than properties. Assigning From and the other text properties reruns their
				// setters, so the tokens are rebuilt from the saved text.
				SearchParam sp = (string.IsNullOrEmpty(param)) ? new SearchParam() : System.Text.Json.JsonSerializer.Deserialize<SearchParam>(param, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });

				comboBoxBody.Text = sp?.Body;
				comboBoxFrom.Text = sp?.From;
				comboBoxTo.Text = sp?.To;
				comboBoxCc.Text = sp?.Cc;
				comboBoxSubject.Text = sp?.Subject;

				checkBoxPeriod.IsChecked = sp.IsPeriod;
				dateFrom.SelectedDate = sp.StartDate;
				dateUntil.SelectedDate = sp.EndDate;
				checkRecursiveSearch.IsChecked = sp.IsRecursive;

				checkBoxHigh.IsChecked = sp.ImportanceHigh;
				checkBoxNormal.IsChecked = sp.ImportanceNormal;
				checkBoxLow.IsChecked = sp.ImportanceLow;

				radioButtonAND.IsChecked = sp.IsSearchAND;
				radioButtonOR.IsChecked = sp.IsSearchOR;
				checkBoxIgnoreCase.IsChecked = sp.IsIgnoreCase;

				if (!sp.HasAttachment.HasValue)
					radioAttachAll.IsChecked = true;
				else if (sp.HasAttachment == true)
					radioHasAttachment.IsChecked = true;
				else if (sp.HasAttachment == false)
					radioNoAttachment.IsChecked = true;

				// Any failure, such as bad JSON or an unreadable key, is swallowed and leaves the
				// form with its designer defaults.
				using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(REG_KEY, false))
				{
					if (regkey != null)
					{
						THREAD_COUNT = regkey?.GetValue(REG_THREADCOUNT) as int?;
					}
				}

			}
			catch
			{
			}
		}
		/// <summary>
		/// Reads every control on the UI thread into a new SearchParam, saves it to application
		/// settings as JSON and returns it, so each search also saves the user's criteria.
		/// </summary>
		private SearchParam SaveSearchParameters()
		{
			SearchParam searchParam = new SearchParam();

			// 画面の入力から検索条件を生成する
			Dispatcher.Invoke(() =>
			{
				searchParam.Body = comboBoxBody.Text;
				searchParam.From = comboBoxFrom.Text;
				searchParam.To = comboBoxTo.Text;
				searchParam.Cc = comboBoxCc.Text;
				searchParam.Subject = comboBoxSubject.Text;

				searchParam.IsPeriod = checkBoxPeriod.IsChecked.Value;

				searchParam.StartDate = dateFrom.SelectedDate;
				searchParam.EndDate = dateUntil.SelectedDate;

				searchParam.IsRecursive = checkRecursiveSearch.IsChecked.Value;
				searchParam.ImportanceHigh = checkBoxHigh.IsChecked.Value;
				searchParam.ImportanceNormal = checkBoxNormal.IsChecked.Value;
				searchParam.ImportanceLow = checkBoxLow.IsChecked.Value;

				// If no attachment radio is checked, HasAttachment keeps its default of null and
				// means either.
				if (radioAttachAll.IsChecked.Value)
					searchParam.HasAttachment = null;
				else if (radioHasAttachment.IsChecked.Value)
					searchParam.HasAttachment = true;
				else if (radioNoAttachment.IsChecked.Value)
					searchParam.HasAttachment = false;

				searchParam.IsSearchAND = radioButtonAND.IsChecked.Value;
				searchParam.IsIgnoreCase = checkBoxIgnoreCase.IsChecked.Value;

				Properties.Settings.Default.SearchParam = System.Text.Json.JsonSerializer.Serialize<SearchParam>(searchParam, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
				Properties.Settings.Default.Save();
			});

			try
			{
				using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(REG_KEY, true))
				{
					if (regkey != null)
					{
						// DeleteValue throws when the value is absent; the empty catch swallows
						// that, as well as a missing or read-only key.
						if (THREAD_COUNT.HasValue)
							regkey?.SetValue(REG_THREADCOUNT, THREAD_COUNT);
						else
							regkey?.DeleteValue(REG_THREADCOUNT);
					}
				}

			}
			catch
			{
			}

			return searchParam;
		}
		void HandleEsc(object sender, KeyEventArgs e)
		{
			// While a search runs, any key cancels it; only when idle does Escape close the
			// window.
			if (IsRunning)
			{
				cancellationToken.Cancel();
			}
			else
			{
				if (e.Key == Key.Escape)
					Close();
			}
		}
	}
}
