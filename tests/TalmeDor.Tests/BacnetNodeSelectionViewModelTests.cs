/*
 * Checks that the browse dialog's model keeps selections by item, not by the filtered view. A tick
 * survives a filter that hides it, and a preselected item hidden by the filter can still be
 * removed through UnselectItemCommand.
 */
using ElviZo.Contracts.Sources;
using Norrelio.ViewModels;

namespace TalmeDor.Tests;

/// <summary>
/// The browse dialog's selection, without its WPF view.
/// </summary>
public class BacnetNodeSelectionViewModelTests
{
    [Fact]
    public void Ticks_outlive_the_filter_and_a_hidden_preselected_point_can_be_unselected()
    {
        // b is preselected through the third argument.
        var vm = new BacnetNodeSelectionViewModel(null!, new SourceDto(), ["b"]);
        vm.AllDescriptors.AddRange(new[] { "a", "b" }.Select(id => new SourceItemDescriptor { Id = id, DisplayName = id, Path = id }));
        vm.RefreshList();

        vm.DisplayedItems[0].IsSelected = true;
        vm.FilterText = "b";
        Assert.Equal(["a", "b"], vm.SelectedItems.Select(i => i.Id));

        vm.FilterText = "a";
        vm.UnselectItemCommand.Execute(vm.SelectedItems.Single(i => i.Id == "b"));
        Assert.Equal(["a"], vm.SelectedItems.Select(i => i.Id));
        vm.FilterText = "";
        Assert.Equal([true, false], vm.DisplayedItems.Select(i => i.IsSelected));
    }
}
