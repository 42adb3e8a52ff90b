/*
 * View models for a WPF editor of a BACnet walker source: a row type for each discovered point,
 * carrying a selection flag, and an editor that holds the source fields, a text-filtered view of
 * the discovered points, loading state and page navigation. CommunityToolkit source generators
 * produce the public properties, change callbacks and commands from the attributed fields and
 * methods. A change to IsLoading refreshes the empty and non-empty flags and the enabled state of
 * the page commands. A change to CurrentPage or TotalPages recomputes HasPreviousPage and
 * HasNextPage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows.Data;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Norrelio.Plugin.BacnetWalker.ViewModels;

public partial class BacnetDiscoveredPointViewModel : ObservableObject
{
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private string id = Guid.NewGuid().ToString();
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string deviceEndpoint = string.Empty;
    /// <summary>
    /// Held as a string here, unlike the numeric ObjectType in BacnetPointDto.
    /// </summary>
    [ObservableProperty] private string objectType = string.Empty;
    [ObservableProperty] private uint instance;
    [ObservableProperty] private SourceValueType dataType = SourceValueType.Double;
    [ObservableProperty] private SourceItemAccess access = SourceItemAccess.Read;
}

public partial class BacnetWalkerEditorViewModel : ObservableObject
{
    public BacnetWalkerEditorViewModel()
    {
        // The default view is the one shared by every binding to this collection, so the filter
        // set here applies to all of them.
        FilteredDiscoveredPoints = CollectionViewSource.GetDefaultView(DiscoveredPoints);
        FilteredDiscoveredPoints.Filter = item =>
        {
            // A null or blank filter shows every item.
            if (string.IsNullOrWhiteSpace(FilterText))
                return true;

            if (item is not BacnetDiscoveredPointViewModel vm)
                return false;

            // The needle is trimmed and matched case-insensitively against the name or the
            // description; for example, " temp " matches a point named "Room Temp".
            string needle = FilterText.Trim();
            bool nameMatch = vm.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);
            bool descMatch = vm.Description.Contains(needle, StringComparison.OrdinalIgnoreCase);
            return nameMatch || descMatch;
        };
    }

    public ObservableCollection<BacnetDiscoveredPointViewModel> DiscoveredPoints { get; } = new();
    public ICollectionView FilteredDiscoveredPoints { get; }

    [ObservableProperty]
    private string? filterText;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// The two computed flags depend on IsLoading but have no change notification of their own, so
    /// it is raised here.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoDiscoveredItems));
        OnPropertyChanged(nameof(HasDiscoveredItems));
        // Both page commands use CanHandleDiscoveredSearch, which reads IsLoading, so WPF must be
        // told to query it again.
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The page commands run only while no load is in progress.
    /// </summary>
    private bool CanHandleDiscoveredSearch() => !IsLoading;

    [ObservableProperty]
    private string loadingStatus = "Loading stored device ID...";

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private Guid id = Guid.Empty;

    public Guid EditingSourceId { get; set; } = Guid.Empty;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private bool enabled = true;

    /// <summary>
    /// This flag and HasDiscoveredItems are always opposites: while loading, the list counts as
    /// having items even if it is empty.
    /// </summary>
    public bool HasNoDiscoveredItems => DiscoveredPoints.Count == 0 && !IsLoading;

    public bool HasDiscoveredItems => DiscoveredPoints.Count > 0 || IsLoading;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private string deviceEndpoint = string.Empty;

    [ObservableProperty]
    private string objectType = string.Empty;

    [ObservableProperty]
    private uint instance;

    [ObservableProperty]
    private SourceValueType dataType = SourceValueType.Double;

    [ObservableProperty]
    private SourceItemAccess access = SourceItemAccess.Read;

    [ObservableProperty]
    private string host = "0.0.0.0";

    [ObservableProperty]
    private int remotePort = 47808;

    [ObservableProperty]
    private int deviceId = -1;

    [ObservableProperty]
    private int pollInterval = 5000;

    [ObservableProperty]
    private bool enableBbmd = false;

    [ObservableProperty]
    private string bbmdIp = string.Empty;

    [ObservableProperty]
    private int bbmdPort = 47808;

    [ObservableProperty]
    private int bbmdTtl = 1800;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private bool isSaving;

    /// <summary>
    /// The page number is 1-based.
    /// </summary>
    [ObservableProperty]
    private int currentPage = 1;

    [ObservableProperty]
    private int pageSize = 100;

    [ObservableProperty]
    private int totalPages = 1;

    [ObservableProperty]
    private int totalItems;

    [ObservableProperty]
    private bool hasPreviousPage;

    [ObservableProperty]
    private bool hasNextPage;

    /// <summary>
    /// For example, CurrentPage 3 with TotalPages 3 gives HasPreviousPage true and HasNextPage
    /// false.
    /// </summary>
    partial void OnCurrentPageChanged(int value)
    {
        HasPreviousPage = value > 1;
        HasNextPage = value < TotalPages;
    }

    /// <summary>
    /// This mirrors OnCurrentPageChanged because either value can change on its own, and both flags
    /// depend on both values.
    /// </summary>
    partial void OnTotalPagesChanged(int value)
    {
        HasPreviousPage = CurrentPage > 1;
        HasNextPage = CurrentPage < value;
    }

    [RelayCommand(CanExecute = nameof(CanHandleDiscoveredSearch))]
    public void PreviousPage()
    {
        // The guard keeps the page at 1 or above even when the method is called directly,
        // bypassing CanExecute.
        if (CurrentPage > 1)
        {
            CurrentPage--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanHandleDiscoveredSearch))]
    public void NextPage()
    {
        // With TotalPages equal to 1, the page never advances.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
        }
    }
}
