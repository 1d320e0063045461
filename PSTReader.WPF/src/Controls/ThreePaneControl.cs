/*
 * Lays out three equal panes in one grid row, with a draggable splitter between each neighbouring
 * pair.
 */
using System.Windows;
using System.Windows.Controls;

namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// Three panes side by side, with splitters between them.
	/// </summary>
	public class ThreePaneControl : UserControl
	{
		public ThreePaneControl()
		{
			var grid = new Grid();
			// The pane properties are set by their initializers before this body runs. The columns
			// come out as pane, splitter, pane, splitter, pane, numbered 0 to 4. Each child takes
			// the current child count as its column, which matches the column added just for it.
			foreach (var pane in new[] { LeftPane, CenterPane, RightPane })
			{
				if (grid.Children.Count > 0)
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
					Grid.SetColumn(splitter, grid.Children.Count);
					grid.Children.Add(splitter);
				}
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				Grid.SetColumn(pane, grid.Children.Count);
				grid.Children.Add(pane);
			}
			Content = grid;
		}

		public Grid LeftPane { get; } = new Grid();
		public Grid CenterPane { get; } = new Grid();
		public Grid RightPane { get; } = new Grid();
	}
}
