using System.Windows.Controls;
using Microsoft.Win32;

namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// An editable ComboBox whose entries are a history kept in the registry (HKCU).
	/// </summary>
	public class ComboBoxEx : ComboBox
	{
		public ComboBoxEx()
		{
			IsEditable = true;
		}

		/// <summary>
		/// Reads the saved entries from HKCU key/name.
		/// </summary>
		public void Load(string key, string name)
		{
			using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key))
			{
				if (regKey?.GetValue(name) is string[] entries)
				{
					foreach (string entry in entries)
						Items.Add(entry);
				}
			}
		}

		/// <summary>
		/// Puts the current text first in the list, without duplicates.
		/// </summary>
		public void Entered()
		{
			string text = Text;
			if (string.IsNullOrEmpty(text))
				return;
			Items.Remove(text);
			Items.Insert(0, text);
			Text = text;
		}

		/// <summary>
		/// Writes the entries back to HKCU key/name.
		/// </summary>
		public void Save(string key, string name)
		{
			using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(key))
			{
				string[] entries = Items.Cast<object>().Select(item => item.ToString()).ToArray();
				regKey.SetValue(name, entries, RegistryValueKind.MultiString);
			}
		}
	}
}
