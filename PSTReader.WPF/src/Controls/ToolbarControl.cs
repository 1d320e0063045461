/*
 * Turns an array of toolbar items into a horizontal row of buttons and rebuilds the row whenever
 * the array is assigned. Buttons holds the built buttons in item order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// A row of buttons, one per toolbar item.
	/// </summary>
	public class ToolbarControl : UserControl
	{
		private readonly StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
		private ToolbarItem[] items;

		public ToolbarControl()
		{
			Content = panel;
		}

		/// <summary>
		/// The built buttons, in the order of the items.
		/// </summary>
		public List<Button> Buttons { get; } = new List<Button>();

		public ToolbarItem[] ToolbarItem
		{
			get { return items; }
			set
			{
				items = value;
				// Both the list and the panel are emptied, so a new assignment replaces the old
				// buttons instead of adding to them.
				Buttons.Clear();
				panel.Children.Clear();
				foreach (var item in value)
				{
					var content = new StackPanel { Orientation = Orientation.Horizontal };
					if (item.Image != null)
					{
						content.Children.Add(new Image
						{
							Source = new BitmapImage(item.Image),
							Width = 24,
							Height = 24
						});
					}
					content.Children.Add(new TextBlock
					{
						Text = item.Title,
						VerticalAlignment = VerticalAlignment.Center,
						Margin = new Thickness(4, 0, 4, 0)
					});

					Button button;
					// An item with a menu gets a DropDownButton, whose arrow opens the menu while
					// a click elsewhere still runs the command set below.
					if (item.Menu == null)
					{
						button = new Button { Content = content };
					}
					else
					{
						button = new DropDownButton(content);
					}
					button.ToolTip = item.Tooltip;
					button.Command = item.Command;
					button.CommandParameter = item.CommandParameter;
					button.Margin = new Thickness(2);
					if (button is DropDownButton dropDownButton)
					{
						// The menu is built after the button's own command is set. It holds one
						// entry per menu item, and each entry carries that item's command and
						// parameter.
						dropDownButton.SetDropDownMenu(item.Menu);
					}
					Buttons.Add(button);
					panel.Children.Add(button);
				}
			}
		}
	}
}
