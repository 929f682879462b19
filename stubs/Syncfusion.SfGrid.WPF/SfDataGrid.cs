// Stand-in for Syncfusion's WPF data grid: a plain grid control with the properties, events and
// helpers that Plugin.Platform.Point uses. WPF compiles here but does not run.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.ScrollAxis;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    public readonly record struct RowColumnIndex(int RowIndex, int ColumnIndex);
}

namespace Syncfusion.UI.Xaml.Grid
{
    public enum GridSelectionMode
    {
        None,
        Single,
        Multiple
    }

    public class GridColumn : DependencyObject
    {
        public string MappingName { get; set; } = string.Empty;
        public string HeaderText { get; set; } = string.Empty;
        public bool AllowEditing { get; set; } = true;
    }

    public class GridTextColumn : GridColumn
    {
    }

    public sealed class GridSelectionChangedEventArgs : EventArgs
    {
    }

    public sealed class CurrentCellEndEditEventArgs : EventArgs
    {
    }

    public delegate void GridSelectionChangedEventHandler(object sender, GridSelectionChangedEventArgs e);

    public delegate void CurrentCellEndEditEventHandler(object sender, CurrentCellEndEditEventArgs e);

    public class SfDataGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfDataGrid),
                new FrameworkPropertyMetadata(null, (grid, _) => ((SfDataGrid)grid).SelectionChanged?.Invoke(grid, new GridSelectionChangedEventArgs())));

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ObservableCollection<GridColumn> Columns { get; } = new();
        public bool AutoGenerateColumns { get; set; } = true;
        public bool AllowEditing { get; set; }
        public GridSelectionMode SelectionMode { get; set; } = GridSelectionMode.Single;

        public event GridSelectionChangedEventHandler? SelectionChanged;

        public event CurrentCellEndEditEventHandler? CurrentCellEndEdit;

        /// <summary>Raised by the cell editor when an edit is committed.</summary>
        protected void OnCurrentCellEndEdit() => CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());

        /// <summary>Brings the row into view; this stand-in draws no rows.</summary>
        public void ScrollInView(RowColumnIndex index)
        {
        }
    }

    public static class GridIndexResolver
    {
        /// <summary>The row index of the item below the header row; -1 when the grid does not hold it.</summary>
        public static int ResolveToRowIndex(SfDataGrid grid, object item)
        {
            var index = 0;
            foreach (var candidate in grid.ItemsSource ?? Array.Empty<object>())
            {
                if (Equals(candidate, item)) return index + 1;
                index++;
            }
            return -1;
        }
    }
}
