/*
 * Runs a BACnet discovery over IPC and lets the user tick points from the result. LoadDataAsync
 * first tests the source connection, then browses its catalog, drops "_meta" entries and sorts the
 * rest into AllDescriptors. RefreshList builds one checkbox item per descriptor matching the
 * filter text. Each item reports checkbox changes back through a callback, which keeps the shared
 * id set up to date and rebuilds SelectedItems. Ticks therefore survive filter changes even when a
 * point is hidden. Both lists stay empty until LoadDataAsync completes a successful browse.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels;

public partial class BacnetNodeSelectionItemViewModel : ObservableObject
{
    /// <summary>
    /// The owner passes SyncSelectedItems here, so every checkbox change rebuilds the owner's
    /// selection.
    /// </summary>
    private readonly Action? _onSelectionChanged;

    public SourceItemDescriptor Descriptor { get; }

    [ObservableProperty]
    private bool _isSelected;

    public string Id => Descriptor.Id;
    public string Path => Descriptor.Path;
    public string DisplayName => Descriptor.DisplayName;
    public string ValueType => Descriptor.ValueType.ToString();
    public string Access => Descriptor.Access.ToString();

    public BacnetNodeSelectionItemViewModel(SourceItemDescriptor desc, bool isChecked, Action? onSelectionChanged = null)
    {
        Descriptor = desc;
        // Writing the field rather than the property keeps construction from firing the selection
        // callback.
        _isSelected = isChecked;
        _onSelectionChanged = onSelectionChanged;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        _onSelectionChanged?.Invoke();
    }
}

public partial class BacnetNodeSelectionViewModel : ObservableObject
{
    private readonly IIpcClient _ipcClient;
    private readonly SourceDto _source;
    /// <summary>
    /// Compared case-insensitively, so "AV:1" and "av:1" count as one point.
    /// </summary>
    private readonly HashSet<string> _preselectedIds;

    /// <summary>
    /// Replaced as a whole by LoadDataAsync; it stays empty until a browse succeeds.
    /// </summary>
    public List<SourceItemDescriptor> AllDescriptors { get; private set; } = new();
    
    public ObservableCollection<BacnetNodeSelectionItemViewModel> DisplayedItems { get; } = new();
    
    public ObservableCollection<BacnetNodeSelectionItemViewModel> SelectedItems { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoDiscoveredItems))]
    [NotifyPropertyChangedFor(nameof(HasDiscoveredItems))]
    private bool _isLoading;

    /// <summary>
    /// Both flags are false while loading, so the view shows neither the empty message nor the
    /// list.
    /// </summary>
    public bool HasNoDiscoveredItems => !IsLoading && AllDescriptors.Count == 0;
    public bool HasDiscoveredItems => !IsLoading && AllDescriptors.Count > 0;

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private string _loadingStatus = "Ready to start...";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public BacnetNodeSelectionViewModel(IIpcClient ipc, SourceDto source, IEnumerable<string>? preselectedIds = null)
    {
        _ipcClient = ipc;
        _source = source;
        _preselectedIds = preselectedIds != null 
            ? new HashSet<string>(preselectedIds, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every change to the filter text rebuilds the whole displayed list.
    /// </summary>
    partial void OnFilterTextChanged(string value)
    {
        RefreshList();
    }

    public async Task LoadDataAsync()
    {
        if (_ipcClient is null)
        {
            ErrorMessage = "IPC connection is not available.";
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        LoadingStatus = "Testing connection and scanning BACnet network...";

        try
        {
            // 1. Test Connection
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
            
            // The two-minute token above covers both requests, so the browse only gets what the
            // connection test leaves.
            var testEnv = new IpcRequestEnvelope
            {
                Command = IpcCommand.TestSourceConnection,
                Payload = new TestSourceConnectionRequest { Source = _source },
                ClientId = "Norrelio.GUI"
            };

            var testRespEnv = await _ipcClient.SendAsync(testEnv, cts.Token);
            // Failure is checked at two levels: the envelope code first, then the Success flag
            // inside the payload.
            if (testRespEnv.Code != IpcResponseCode.Ok)
            {
                ErrorMessage = testRespEnv.ErrorMessage ?? "Connection test failed.";
                return;
            }

            var testResp = IpcPayload.As<TestSourceConnectionResponse>(testRespEnv.Payload);
            // A payload that is missing or of another type counts as a failed test.
            if (testResp?.Success != true)
            {
                ErrorMessage = testResp?.Detail ?? "Connection test failed.";
                return;
            }

            // 2. Browse / Discover Catalog
            LoadingStatus = "Discovering devices and browsing BACnet objects...";

            var browseEnv = new IpcRequestEnvelope
            {
                Command = IpcCommand.BrowseSourceCatalog,
                Payload = new BrowseSourceCatalogRequest
                {
                    Source = _source,
                    ForceRefresh = true // Always force fresh scan so older stale caches don't linger
                },
                ClientId = "Norrelio.GUI"
            };

            var browseRespEnv = await _ipcClient.SendAsync(browseEnv, cts.Token);
            if (browseRespEnv.Code != IpcResponseCode.Ok)
            {
                ErrorMessage = browseRespEnv.ErrorMessage ?? "Discovery failed.";
                return;
            }

            var browseResp = IpcPayload.As<BrowseSourceCatalogResponse>(browseRespEnv.Payload);
            // Sorting below uses DisplayName and falls back to Path when DisplayName is null.
            if (browseResp?.Success != true || browseResp.Catalog is null)
            {
                ErrorMessage = browseResp?.Error ?? "Discovery failed.";
                return;
            }

            // Exclude meta points and service points
            AllDescriptors = browseResp.Catalog.Items?
                .Where(x => 
                    !string.Equals(x.Id, "_meta:connected", StringComparison.OrdinalIgnoreCase) &&
                    !((x.Id?.StartsWith("_meta:", StringComparison.OrdinalIgnoreCase)) ?? false) &&
                    !((x.Path?.StartsWith("_meta/", StringComparison.OrdinalIgnoreCase)) ?? false))
                .OrderBy(x => x.DisplayName ?? x.Path, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<SourceItemDescriptor>();

            // The count is taken after the meta entries are dropped: a catalog of 12 items with 2
            // "_meta:" ids reports 10.
            LoadingStatus = $"Discovered {AllDescriptors.Count} BACnet object points.";

            // The new list is shown through the current filter text, with earlier ticks restored
            // from the id set.
            RefreshList();
        }
        catch (Exception ex)
        {
            // A timeout on the token also ends up here, as a cancellation exception.
            ErrorMessage = "Error during BACnet discovery: " + ex.Message;
        }
        finally
        {
            // This also runs after the early failure returns, so loading always ends.
            IsLoading = false;
            // AllDescriptors raises no change notification of its own, so both flags are raised
            // again here.
            OnPropertyChanged(nameof(HasNoDiscoveredItems));
            OnPropertyChanged(nameof(HasDiscoveredItems));
        }
    }

    public void RefreshList()
    {
        // Item view models are rebuilt on every filter change from _preselectedIds, which
        // SyncSelectedItems keeps up to date with the checks made in the list.
        DisplayedItems.Clear();

        // With a filter set, a point matches when any of its three fields contains the text in any
        // case, e.g. "temp" matches "Zone Temp". Null fields never match.
        IEnumerable<SourceItemDescriptor> query = AllDescriptors.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(FilterText))
        {
            query = query.Where(item =>
                (item.DisplayName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (item.Id?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (item.Path?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        foreach (var desc in query)
        {
            var isChecked = _preselectedIds.Contains(desc.Id);
            // New item view models are created each time, so any earlier item instances are
            // dropped.
            var vm = new BacnetNodeSelectionItemViewModel(desc, isChecked, SyncSelectedItems);
            DisplayedItems.Add(vm);
        }
        
        // One sync at the end rebuilds SelectedItems for the new list without firing a sync per
        // item.
        SyncSelectedItems();
    }

    /// <summary>
    /// Visible items report their live checkbox state, which is kept in _preselectedIds. Items
    /// hidden by the filter count as selected when their id is there, so the result keeps
    /// AllDescriptors order.
    /// </summary>
    private void SyncSelectedItems()
    {
        foreach (var vm in DisplayedItems)
        {
            if (vm.IsSelected) _preselectedIds.Add(vm.Id); else _preselectedIds.Remove(vm.Id);
        }
        SelectedItems.Clear();
        foreach (var desc in AllDescriptors)
        {
            // A linear search for each descriptor; a displayed match stands for that point, and
            // its live checkbox decides.
            var displayedVm = DisplayedItems.FirstOrDefault(x => x.Id == desc.Id);
            if (displayedVm != null)
            {
                if (displayedVm.IsSelected)
                {
                    SelectedItems.Add(displayedVm);
                }
            }
            else
            {
                if (_preselectedIds.Contains(desc.Id))
                {
                    // This copy is not shown in the list; unchecking it runs this sync again.
                    SelectedItems.Add(new BacnetNodeSelectionItemViewModel(desc, true, SyncSelectedItems));
                }
            }
        }
    }

    [RelayCommand]
    private void UnselectItem(BacnetNodeSelectionItemViewModel? item)
    {
        // The item may be a displayed view model or a copy for a point hidden by the filter;
        // clearing it runs SyncSelectedItems through its callback.
        if (item is not null)
        {
            // The id leaves _preselectedIds first, so a hidden point stays out on the sync that
            // clearing the item runs.
            _preselectedIds.Remove(item.Id);
            item.IsSelected = false;

            // If it is also visible in the avail list, sync its state
            var visibleItem = DisplayedItems.FirstOrDefault(x => x.Id == item.Id);
            // When item is itself the displayed instance, it is already false here and setting it
            // again raises no change.
            if (visibleItem is not null)
            {
                visibleItem.IsSelected = false;
            }
        }
    }
}
