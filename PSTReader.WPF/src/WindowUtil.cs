using System.Windows;
using PSTReader.WPF.Controls;

namespace PSTReader.WPF
{
	/// <summary>
	/// Holds a window together with its pane control and a tag.
	/// </summary>
	public class WindowUtil
	{
		public WindowUtil(Window window, ThreePaneControl paneControl = null, object tag = null)
		{
			Window = window;
			PaneControl = paneControl;
			Tag = tag;
		}

		public Window Window { get; }
		public ThreePaneControl PaneControl { get; }
		public object Tag { get; }
	}
}
