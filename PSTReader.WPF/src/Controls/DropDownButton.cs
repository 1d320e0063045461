using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// A button that runs its own command when clicked, and opens its menu from the arrow at its
	/// right or with a right click.
	/// </summary>
	public class DropDownButton : Button
	{
		private readonly Border arrow = new Border
		{
			Background = Brushes.Transparent,
			Padding = new Thickness(4, 0, 2, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = "\u25BE" }
		};

		/// <summary>
		/// Shows the content followed by the arrow.
		/// </summary>
		public DropDownButton(UIElement content)
		{
			var panel = new DockPanel();
			DockPanel.SetDock(arrow, Dock.Right);
			panel.Children.Add(arrow);
			panel.Children.Add(content);
			Content = panel;
		}

		/// <summary>
		/// Rebuilds the menu: each entry runs its item's command with its parameter.
		/// </summary>
		public void SetDropDownMenu(ToolbarItem[] items)
		{
			var menu = new ContextMenu { PlacementTarget = this, Placement = PlacementMode.Bottom };
			foreach (var item in items)
			{
				menu.Items.Add(new MenuItem
				{
					Header = new TextBlock { Text = item.Title },
					ToolTip = item.Tooltip,
					Command = item.Command,
					CommandParameter = item.CommandParameter
				});
			}
			ContextMenu = menu;
		}

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			if (e.OriginalSource is Visual source && (source == arrow || arrow.IsAncestorOf(source)) && ContextMenu != null)
			{
				ContextMenu.IsOpen = true;
				e.Handled = true;
				return;
			}
			base.OnPreviewMouseLeftButtonDown(e);
		}
	}
}
