using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Plugin.Platform.Point.Views;

/// <summary>
/// Extension helpers for Syncfusion <see cref="SfDataGrid"/>.
/// </summary>
internal static class SfDataGridExtensions
{
    /// <summary>
    /// Scrolls an item into view via <c>ScrollInView</c>.
    /// </summary>
    public static void ScrollIntoView(this SfDataGrid grid, object item)
    {
        var rowIndex = GridIndexResolver.ResolveToRowIndex(grid, item);
        // A negative index means the item has no row in the grid, so nothing is scrolled.
        if (rowIndex < 0)
        {
            return;
        }

        grid.ScrollInView(new RowColumnIndex(rowIndex, 0));
    }
}
