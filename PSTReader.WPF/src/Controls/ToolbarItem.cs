using System;
using System.Windows.Input;

namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// A toolbar button; an item with a Menu becomes a drop-down button.
	/// </summary>
	public class ToolbarItem
	{
		public ToolbarItem[] Menu { get; set; }
		public Uri Image { get; set; }
		public string Title { get; set; }
		public string Tooltip { get; set; }
		public ICommand Command { get; set; }
		public object CommandParameter { get; set; }
		public object Tag { get; set; }
	}
}
