// Stand-in for Syncfusion's WPF data grid: WPF's own DataGrid with the properties, events and
// helpers that Plugin.Platform.Point uses (text and template columns by mapping name, selection,
// editing, the committed-edit event, scrolling to a row). WPF compiles here but does not run.
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.ScrollAxis;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    public readonly record struct RowColumnIndex(int RowIndex, int ColumnIndex);
}

namespace Syncfusion.UI.Xaml.Grid
{
    /// <summary>A text column bound to the row property named by MappingName.</summary>
    public class GridTextColumn : DataGridTextColumn
    {
        public string MappingName
        {
            get => (Binding as Binding)?.Path.Path ?? string.Empty;
            set => Binding = new Binding(value);
        }

        public string HeaderText
        {
            get => Header as string ?? string.Empty;
            set => Header = value;
        }

        public bool AllowEditing
        {
            get => !IsReadOnly;
            set => IsReadOnly = !value;
        }
    }

    /// <summary>A column whose cells show CellTemplate; MappingName names the row property it shows.</summary>
    public class GridTemplateColumn : DataGridTemplateColumn
    {
        public string MappingName
        {
            get => SortMemberPath;
            set => SortMemberPath = value;
        }

        public string HeaderText
        {
            get => Header as string ?? string.Empty;
            set => Header = value;
        }
    }

    public sealed class GridSelectionChangedEventArgs : EventArgs
    {
    }

    public sealed class CurrentCellEndEditEventArgs : EventArgs
    {
    }

    public delegate void GridSelectionChangedEventHandler(object sender, GridSelectionChangedEventArgs e);

    public delegate void CurrentCellEndEditEventHandler(object sender, CurrentCellEndEditEventArgs e);

    public class SfDataGrid : DataGrid
    {
        public bool AllowEditing
        {
            get => !IsReadOnly;
            set => IsReadOnly = !value;
        }

        public new event GridSelectionChangedEventHandler? SelectionChanged;

        /// <summary>Raised when a cell edit is committed, before the value reaches the row.</summary>
        public event CurrentCellEndEditEventHandler? CurrentCellEndEdit;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs());
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            if (!e.Cancel && e.EditAction == DataGridEditAction.Commit)
                CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());
        }

        /// <summary>Brings the row at index (1 is the first item, below the header) into view.</summary>
        public void ScrollInView(RowColumnIndex index)
        {
            if (index.RowIndex >= 1 && index.RowIndex <= Items.Count)
                ScrollIntoView(Items[index.RowIndex - 1]);
        }
    }

    public static class GridIndexResolver
    {
        /// <summary>The row index of the item below the header row; -1 when the grid does not hold it.</summary>
        public static int ResolveToRowIndex(SfDataGrid grid, object item)
        {
            var index = grid.Items.IndexOf(item);
            return index < 0 ? -1 : index + 1;
        }
    }
}
