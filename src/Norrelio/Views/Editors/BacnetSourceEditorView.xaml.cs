/*
 * Code-behind that turns a data grid sort click into a direction, using the walker view's toggle.
 * It passes that direction and the column's sort path to the view model.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors;

public partial class BacnetSourceEditorView : UserControl
{
    public BacnetSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var direction = BacnetWalkerSourceEditorView.ToggleSortDirection((DataGrid)sender, e);
        if (DataContext is BacnetSourceEditorViewModel vm)
        {
            vm.SortPoints(e.Column.SortMemberPath, direction);
        }
    }
}
