/*
 * Hosts the node selection view model and starts discovery once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views;

public partial class BacnetNodeSelectionDialog : UserControl
{
    public BacnetNodeSelectionDialog(BacnetNodeSelectionViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Trigger data loading once rendered
        Loaded += async (s, e) =>
        {
            // Loaded fires again if the control is re-added to the visual tree, which starts
            // another discovery.
            await viewModel.LoadDataAsync();
        };
    }
}
