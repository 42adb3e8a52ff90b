/*
 * Edits one BACnet agent source for a WPF view. The constructor unpacks a SourceDto through
 * BacnetAgentSettingsCodec into bindable properties and the Points collection. Save packs those
 * values back into a DTO, sends an UpsertSource request over the IPC client and raises Saved when
 * the reply is Ok. The add, edit and remove commands change Points through a modal dialog and
 * reject blank or case-insensitively duplicated IDs. Any change to Points or CurrentPage, or a
 * call to SortPoints, reruns RefreshPagination, which rebuilds PaginatedPoints from scratch as the
 * visible slice of a sorted view over Points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using Norrelio.Views;
using Wpf.Ui.Controls;
using ElviZo.Contracts.Ipc;

namespace Norrelio.ViewModels;

public partial class BacnetSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient _ipcClient;
    /// <summary>
    /// Null when the editor creates a new source; Save then generates a new Guid on each call
    /// instead of reusing an existing Id.
    /// </summary>
    private readonly SourceDto? _originalSource;
    /// <summary>
    /// Settings the codec put in the editor model beyond the named fields; the same dictionary is
    /// handed back in Save so the codec receives them again.
    /// </summary>
    private readonly Dictionary<string, string> _extraSettings;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _host = string.Empty;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private int _deviceId;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private bool _enableBbmd;

    [ObservableProperty]
    private string _bbmdIp = string.Empty;

    [ObservableProperty]
    private int _bbmdPort;

    [ObservableProperty]
    private int _bbmdTtl;

    [ObservableProperty]
    private string _notes = string.Empty;

    public ObservableCollection<BacnetPointDto> Points { get; } = new ObservableCollection<BacnetPointDto>();

    [ObservableProperty]
    private bool _isSaving;

    public string SourceType => "norrelio.plugin.bacnetagent";

    public event Action? Saved;
    public event Action? Cancelled;

    public BacnetSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        var model = source != null
            ? BacnetAgentSettingsCodec.ToEditorModel(source)
            : new BacnetAgentEditorModel();

        _name = model.Name;
        _enabled = model.Enabled;
        _host = model.HostOrUrl;
        // Zero or negative values fall back to defaults, so a new model with Port 0 shows 47808;
        // the BBMD port and TTL below use the same rule with 47808 and 1800.
        _port = model.Port > 0 ? model.Port : 47808;
        _deviceId = model.DeviceId;
        _deviceName = model.DeviceName;
        _description = model.Description;
        _enableBbmd = model.EnableBbmd;
        _bbmdIp = model.BbmdIpAddress;
        _bbmdPort = model.BbmdPort > 0 ? model.BbmdPort : 47808;
        _bbmdTtl = model.BbmdTtl > 0 ? model.BbmdTtl : 1800;
        _notes = model.Notes;
        _extraSettings = model.ExtraSettings;

        foreach (var p in model.SelectedPoints)
            Points.Add(p);

        // Subscribed only after the initial fill, so the loop above does not refresh once per
        // point; the single explicit call below covers it.
        Points.CollectionChanged += (s, e) => RefreshPagination();

        RefreshPagination();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this is already 1 when the
    /// constructor calls RefreshPagination.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 10;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems = 0;

    [ObservableProperty]
    private bool _hasPreviousPage;

    [ObservableProperty]
    private bool _hasNextPage;

    public ObservableCollection<BacnetPointDto> PaginatedPoints { get; } = new ObservableCollection<BacnetPointDto>();

    /// <summary>
    /// RefreshPagination can set CurrentPage itself while clamping, which re-enters it once; the
    /// inner pass sees a valid page, and the outer pass then rebuilds the page again.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => RefreshPagination();

    [RelayCommand]
    private async Task Save()
    {
        if (_ipcClient == null) return;
        IsSaving = true;
        try
        {
            var model = new BacnetAgentEditorModel
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                Name = Name,
                Enabled = Enabled,
                HostOrUrl = Host,
                Port = Port,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                Description = Description,
                EnableBbmd = EnableBbmd,
                BbmdIpAddress = BbmdIp,
                BbmdPort = BbmdPort,
                BbmdTtl = BbmdTtl,
                Notes = Notes,
                SelectedPoints = Points.ToList(),
                ExtraSettings = _extraSettings
            };

            var dto = BacnetAgentSettingsCodec.ToSourceDto(model, null);
            var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            });

            // On a non-Ok reply the editor stays open and shows the server's message; IsSaving is
            // reset in the finally block either way.
            if (resp.Code == IpcResponseCode.Ok)
                Saved?.Invoke();
            else
                await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (Exception ex)
        {
            // Failures from the codec or the IPC call become an alert instead of escaping the
            // async command.
            await DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    [RelayCommand]
    private async Task AddPoint()
    {
        var vm = new BacnetPointEditViewModel(null);
        var view = new Norrelio.Views.BacnetPointEditDialog(vm);
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Add Exposed BACnet Object",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            var point = vm.GetPoint();
            // Validation runs after the dialog has closed, so a rejected entry is discarded and
            // the dialog is not reopened.
            if (string.IsNullOrWhiteSpace(point.Id))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                return;
            }
            // IDs are compared ignoring case, so "AV1" and "av1" count as the same point.
            if (Points.Any(p => string.Equals(p.Id, point.Id, StringComparison.OrdinalIgnoreCase)))
            {
                await DialogService.ShowAlertAsync("Validation Error", "A point with this ID already exists.");
                return;
            }
            Points.Add(point);
        }
    }

    [RelayCommand]
    private async Task EditPoint(BacnetPointDto point)
    {
        if (point == null) return;

        var vm = new BacnetPointEditViewModel(point);
        var view = new Norrelio.Views.BacnetPointEditDialog(vm);
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Edit Exposed BACnet Object",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            var updatedPoint = vm.GetPoint();
            if (string.IsNullOrWhiteSpace(updatedPoint.Id))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                return;
            }
            // The edited point is excluded by reference, so saving it with its own unchanged ID
            // passes.
            if (Points.Any(p => p != point && string.Equals(p.Id, updatedPoint.Id, StringComparison.OrdinalIgnoreCase)))
            {
                await DialogService.ShowAlertAsync("Validation Error", "A point with this ID already exists.");
                return;
            }

            // Update the point details in the collection
            point.Id = updatedPoint.Id;
            // Values are copied onto the existing instance, so the object held in Points keeps its
            // identity and the IndexOf lookup below still finds it.
            point.Name = updatedPoint.Name;
            point.Description = updatedPoint.Description;
            point.DeviceEndpoint = updatedPoint.DeviceEndpoint;
            point.ObjectType = updatedPoint.ObjectType;
            point.Instance = updatedPoint.Instance;
            point.DataType = updatedPoint.DataType;
            point.Access = updatedPoint.Access;

            // Replace in collection to trigger updates
            int index = Points.IndexOf(point);
            if (index >= 0)
            {
                // Assigning null and then the same object raises two Replace notifications, which
                // forces bound views to redraw the row. Each one also triggers RefreshPagination,
                // and the null filter there keeps the transient null out of the page.
                Points[index] = null!;
                Points[index] = point;
            }
            RefreshPagination();
        }
    }

    [RelayCommand]
    private void RemovePoint(BacnetPointDto point) => Points.Remove(point);

    private void RefreshPagination()
    {
        TotalItems = Points.Count;
        // For example, 23 points with PageSize 10 give ceil(2.3) = 3 pages. Zero points give 0,
        // which is raised to 1 so the pager always shows at least one page.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages < 1) TotalPages = 1;
        // Keeps the page in range when items disappear, e.g. with 21 points on page 3, removing
        // one leaves 2 pages and moves the view to page 2.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
        else if (CurrentPage < 1) CurrentPage = 1;

        HasPreviousPage = CurrentPage > 1;
        HasNextPage = CurrentPage < TotalPages;

        PaginatedPoints.Clear();
        // Skips the null placed briefly by EditPoint's replace trick.
        IEnumerable<BacnetPointDto> filtered = Points.Where(p => p != null);

        // Sorting applies only when both a column and a direction are set; otherwise the insertion
        // order of Points is kept.
        if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
        {
            if (SortDirection.Value == System.ComponentModel.ListSortDirection.Ascending)
            {
                filtered = filtered.OrderBy(p => GetPropertyValue(p, SortColumn));
            }
            else
            {
                filtered = filtered.OrderByDescending(p => GetPropertyValue(p, SortColumn));
            }
        }

        // Page 2 with size 10 skips 10 items and takes the 11th to the 20th; the last page may
        // hold fewer.
        var items = filtered
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize);

        foreach (var item in items)
        {
            PaginatedPoints.Add(item);
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        // The guard stops at the last page; changing CurrentPage triggers the refresh through
        // OnCurrentPageChanged.
        if (CurrentPage < TotalPages) CurrentPage++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1) CurrentPage--;
    }

    [RelayCommand]
    private void FirstPage() => CurrentPage = 1;

    /// <summary>
    /// TotalPages is at least 1, so this always lands on a valid page.
    /// </summary>
    [RelayCommand]
    private void LastPage() => CurrentPage = TotalPages;

    /// <summary>
    /// Setting these directly does not refresh the page; SortPoints sets both and then refreshes.
    /// </summary>
    public string? SortColumn { get; set; }
    public System.ComponentModel.ListSortDirection? SortDirection { get; set; }

    public void SortPoints(string column, System.ComponentModel.ListSortDirection direction)
    {
        SortColumn = column;
        SortDirection = direction;
        RefreshPagination();
    }

    private object GetPropertyValue(BacnetPointDto point, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            return string.Empty;

        // Column names are matched ignoring case. Object type and instance are compared as their
        // own values, while data type and access are compared by their ToString text. An unknown
        // column makes every key the empty string, so the stable sort keeps the original order.
        return propertyName.ToLowerInvariant() switch
        {
            "name" => point.Name ?? string.Empty,
            "objecttype" => point.ObjectType,
            "instance" => point.Instance,
            "deviceendpoint" => point.DeviceEndpoint ?? string.Empty,
            "datatype" => point.DataType.ToString(),
            "access" => point.Access.ToString(),
            _ => string.Empty
        };
    }
}
