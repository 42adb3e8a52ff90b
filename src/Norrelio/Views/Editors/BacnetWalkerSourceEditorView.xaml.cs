using System.ComponentModel;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors;

public partial class BacnetWalkerSourceEditorView : UserControl
{
    public BacnetWalkerSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var direction = ToggleSortDirection((DataGrid)sender, e);

        if (DataContext is BacnetWalkerSourceEditorViewModel vm)
        {
            // SortMemberPath is empty for columns without one, and the view model receives it as
            // it is.
            vm.SortPoints(e.Column.SortMemberPath, direction);
        }
    }

    /// <summary>
    /// Takes the sort from the grid, flips the clicked column's direction and clears the others;
    /// the view model then sorts by the direction returned. The agent's editor view shares it.
    /// </summary>
    internal static ListSortDirection ToggleSortDirection(DataGrid dataGrid, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the grid's own sort, so ordering comes only from the
        // view model.
        e.Handled = true;

        var column = e.Column;
        // Any state other than Ascending (null or Descending) flips to Ascending, so a first click
        // sorts ascending.
        var direction = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        column.SortDirection = direction;

        // Deselect other columns
        // Only one column shows a sort arrow at a time, matching the single key passed to
        // SortPoints.
        foreach (var col in dataGrid.Columns)
        {
            if (col != column)
            {
                col.SortDirection = null;
            }
        }

        return direction;
    }
}
