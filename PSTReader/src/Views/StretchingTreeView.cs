using System.Windows;
using System.Windows.Controls;

namespace PSTReader.Views;

/// <summary>A tree view whose items fill its width, so an item can align its counts to the right.</summary>
public class StretchingTreeView : TreeView
{
    protected override DependencyObject GetContainerForItemOverride() => new StretchingTreeViewItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is StretchingTreeViewItem;
}

/// <summary>
/// A tree item whose header takes the width the template's last column would have kept.
/// </summary>
public class StretchingTreeViewItem : TreeViewItem
{
    public StretchingTreeViewItem()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Loaded += (sender, args) =>
        {
            if (VisualChildrenCount > 0 && GetVisualChild(0) is Grid grid && grid.ColumnDefinitions.Count == 3)
            {
                grid.ColumnDefinitions.RemoveAt(2);
                grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            }
        };
    }

    protected override DependencyObject GetContainerForItemOverride() => new StretchingTreeViewItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is StretchingTreeViewItem;
}
