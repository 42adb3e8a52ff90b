/*
 * Shows the BACnet point editor bound to the view model it is given.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views;

public partial class BacnetPointEditDialog : UserControl
{
    public BacnetPointEditDialog(BacnetPointEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
