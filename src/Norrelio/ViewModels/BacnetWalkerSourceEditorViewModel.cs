/*
 * Edits the settings and selected points of one BACnet walker source. The constructor decodes an
 * existing SourceDto through BacnetWalkerSettingsCodec into an editor model, fills the observable
 * fields with defaults for unset values, and copies its points into Points. Save encodes the
 * fields again and sends an UpsertSource request over IPC, raising Saved only on an Ok reply.
 * Browse builds a draft from the unsaved fields, opens the node selection dialog, merges the
 * chosen objects into Points and drops the ones the user deselected. Points is the master list,
 * and any change to it or to the current page rebuilds PaginatedPoints through RefreshPagination,
 * using the sort stored by SortPoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Sources.Bacnet;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Sources;

namespace Norrelio.ViewModels
{
    public partial class BacnetWalkerSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        /// <summary>
        /// When this is null, Save and Browse return at once and do nothing.
        /// </summary>
        private readonly IIpcClient? _ipcClient;
        /// <summary>
        /// Used only for its Id, so saving an existing source sends its original Id; when null,
        /// each Save or Browse call generates a new Guid.
        /// </summary>
        private readonly SourceDto? _originalSource;
        /// <summary>
        /// Settings the codec carries that this editor does not display; Save passes the same
        /// dictionary back into the model.
        /// </summary>
        private readonly Dictionary<string, string> _extraSettings;

        public string SourceType => "norrelio.plugin.bacnetwalker";
        
        /// <summary>
        /// SortPoints sets these; assigning them directly has no visible effect until the next
        /// RefreshPagination.
        /// </summary>
        public string? SortColumn { get; set; }
        public ListSortDirection? SortDirection { get; set; }

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private bool _enabled;

        [ObservableProperty]
        private string _host;

        [ObservableProperty]
        private int _remotePort;

        [ObservableProperty]
        private int _deviceId;

        [ObservableProperty]
        private int _pollInterval;

        [ObservableProperty]
        private bool _enableBbmd;

        [ObservableProperty]
        private string _bbmdIp;

        [ObservableProperty]
        private int _bbmdPort;

        [ObservableProperty]
        private int _bbmdTtl;

        [ObservableProperty]
        private string _notes;

        [ObservableProperty]
        private bool _isSaving;

        /// <summary>
        /// Page numbers start at 1, and RefreshPagination keeps the value within 1..TotalPages.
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

        /// <summary>
        /// The full list of points that Save sends; PaginatedPoints holds only the slice for the
        /// current page and is rebuilt from this list.
        /// </summary>
        public ObservableCollection<BacnetPointDto> Points { get; } = new();

        public ObservableCollection<BacnetPointDto> PaginatedPoints { get; } = new();

        public event Action? Saved;
        public event Action? Cancelled;

        public BacnetWalkerSourceEditorViewModel(IIpcClient? ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            // With no source, a blank editor model is used, and the fallbacks below then supply
            // every default.
            var model = source != null
                ? BacnetWalkerSettingsCodec.ToEditorModel(source)
                : new BacnetWalkerEditorModel();

            _name = model.Name;
            _enabled = model.Enabled;
            _host = model.HostOrUrl ?? "0.0.0.0";
            // A zero or negative stored value is replaced by a default: RemotePort 0 becomes
            // 47808, PollIntervalMs 0 becomes 5000 and BbmdTtl 0 becomes 1800.
            _remotePort = model.RemotePort > 0 ? model.RemotePort : 47808;
            _deviceId = model.DeviceId;
            _pollInterval = model.PollIntervalMs > 0 ? model.PollIntervalMs : 5000;
            _enableBbmd = model.EnableBbmd;
            _bbmdIp = model.BbmdIpAddress ?? "";
            _bbmdPort = model.BbmdPort > 0 ? model.BbmdPort : 47808;
            _bbmdTtl = model.BbmdTtl > 0 ? model.BbmdTtl : 1800;
            _notes = model.Notes ?? "";
            _extraSettings = model.ExtraSettings;

            // Points is filled before the handler is attached, so loading does not rebuild the
            // page once per item; the single call after attaching builds the first page.
            foreach (var p in model.SelectedPoints)
            {
                Points.Add(p);
            }

            // Every add, remove or clear on Points rebuilds the page, which keeps the view current
            // after Browse merges and RemovePoint.
            Points.CollectionChanged += (s, e) => RefreshPagination();
            RefreshPagination();
        }

        [RelayCommand]
        private async Task Save()
        {
            if (_ipcClient == null) return;
            // The finally block resets this flag even when encoding, the IPC call or an alert
            // throws.
            IsSaving = true;
            try
            {
                // Port is always sent as 0; the device address travels in HostOrUrl and
                // RemotePort.
                var model = new BacnetWalkerEditorModel
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    Name = this.Name,
                    Enabled = this.Enabled,
                    HostOrUrl = this.Host,
                    Port = 0,
                    RemotePort = this.RemotePort,
                    DeviceId = this.DeviceId,
                    PollIntervalMs = this.PollInterval,
                    EnableBbmd = this.EnableBbmd,
                    BbmdIpAddress = this.BbmdIp,
                    BbmdPort = this.BbmdPort,
                    BbmdTtl = this.BbmdTtl,
                    Notes = this.Notes,
                    SelectedPoints = Points.ToList(),
                    ExtraSettings = _extraSettings
                };

                var dto = BacnetWalkerSettingsCodec.ToSourceDto(model, null);

                var req = new ElviZo.Contracts.Ipc.IpcRequestEnvelope
                {
                    Command = ElviZo.Contracts.Ipc.IpcCommand.UpsertSource,
                    Payload = new ElviZo.Contracts.Ipc.UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                };

                var resp = await _ipcClient.SendAsync(req, default);
                // Any code other than Ok shows the reply's message, or a generic text when it is
                // null, and leaves the editor open without raising Saved.
                if (resp.Code == ElviZo.Contracts.Ipc.IpcResponseCode.Ok)
                {
                    Saved?.Invoke();
                }
                else
                {
                    await Services.DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the codec or the IPC call end up here as an alert instead of
                // escaping the command.
                await Services.DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            Cancelled?.Invoke();
        }

        [RelayCommand]
        private async Task Browse()
        {
            if (_ipcClient == null) return;

            // The draft uses the unsaved field values, so the dialog browses with what the user
            // has typed; the fallbacks keep it usable when a text field is null.
            var model = new BacnetWalkerEditorModel
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                Name = this.Name ?? "BACnet Walker",
                Enabled = this.Enabled,
                HostOrUrl = this.Host ?? "0.0.0.0",
                Port = 0,
                RemotePort = this.RemotePort,
                DeviceId = this.DeviceId,
                PollIntervalMs = this.PollInterval,
                EnableBbmd = this.EnableBbmd,
                BbmdIpAddress = this.BbmdIp ?? "",
                BbmdPort = this.BbmdPort,
                BbmdTtl = this.BbmdTtl,
                Notes = this.Notes ?? "",
                SelectedPoints = this.Points.ToList()
            };

            var draftDto = BacnetWalkerSettingsCodec.ToSourceDto(model, null);

            // The dialog receives the Ids of the current points so that they can start out
            // selected.
            var preselectedIds = this.Points.Select(p => p.Id).ToList();

            var vm = new BacnetNodeSelectionViewModel(_ipcClient, draftDto, preselectedIds);
            var view = new Views.BacnetNodeSelectionDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Browse & Discover BACnet Objects",
                Content = view,
                PrimaryButtonText = "Add Selected",
                CloseButtonText = "Cancel",
                DialogWidth = 850,
                DialogMaxWidth = 900
            };

            var result = await Services.DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                // Merge discovered & selected points
                foreach (var item in vm.SelectedItems)
                {
                    var descriptor = item.Descriptor;
                    // The path must have the form endpoint/type:instance. For example, "dev1/X:3"
                    // gives endpoint "dev1", type text "X" and instance text "3". Any item with a
                    // null path or with no '/' is skipped.
                    var parts = descriptor.Path?.Split('/');
                    if (parts == null || parts.Length < 2)
                        continue;

                    var endpoint = parts[0];
                    var objectIdStr = parts[1];
                    var idParts = objectIdStr.Split(':');
                    if (idParts.Length < 2) continue;

                    var typeStr = idParts[0];
                    var instStr = idParts[1];

                    // The type text must parse as a BacnetObjectTypes value (Enum.TryParse also
                    // accepts a number), and the instance must parse as a uint; an item that fails
                    // either test is skipped.
                    if (Enum.TryParse<BacnetObjectTypes>(typeStr, out var type) && uint.TryParse(instStr, out var inst))
                    {
                        // A point counts as a duplicate if its Id matches, ignoring case, or if
                        // its endpoint (ignoring case), type and instance all match, so
                        // reselecting an object never adds a second copy even under a different
                        // Id.
                        var exists = Points.Any(p => string.Equals(p.Id, descriptor.Id, System.StringComparison.OrdinalIgnoreCase) || 
                                                     (string.Equals(p.DeviceEndpoint, endpoint, System.StringComparison.OrdinalIgnoreCase) && p.ObjectType == (uint)type && p.Instance == inst));
                        
                        if (!exists)
                        {
                            Points.Add(new BacnetPointDto
                            {
                                Id = descriptor.Id,
                                Name = descriptor.DisplayName ?? $"{type}_{inst}",
                                DeviceEndpoint = endpoint,
                                ObjectType = (uint)type,
                                Instance = inst,
                                DataType = descriptor.ValueType,
                                Access = descriptor.Access
                            });
                        }
                    }
                }

                // Remove points that were deselected
                var selectedDescs = new HashSet<string>(vm.SelectedItems.Select(x => x.Id), System.StringComparer.OrdinalIgnoreCase);
                // Runs after the merge: a point that the dialog listed and that is not among its
                // selected items is dropped. A point the dialog did not list, as when discovery
                // failed, stays.
                var toRemove = Points.Where(p => !selectedDescs.Contains(p.Id) && vm.AllDescriptors.Any(d => string.Equals(d.Id, p.Id, System.StringComparison.OrdinalIgnoreCase))).ToList();
                // The removals were collected into a list first, because removing items from
                // Points while the Where query enumerates it would throw; each Remove fires
                // CollectionChanged and rebuilds the page.
                foreach (var p in toRemove)
                {
                    Points.Remove(p);
                }
            }
        }

        [RelayCommand]
        private void RemovePoint(BacnetPointDto point)
        {
            // Removes the point as judged by BacnetPointDto equality; if the point is not in the
            // list, nothing changes and no refresh happens.
            Points.Remove(point);
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, and
        /// RefreshPagination's own clamping of CurrentPage also leads back here.
        /// </summary>
        partial void OnCurrentPageChanged(int value) => RefreshPagination();

        private void RefreshPagination()
        {
            TotalItems = Points.Count;
            // With 23 points and a page size of 10, the ceiling gives 3 pages; with 0 points it
            // gives 0, which the next line raises to 1.
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            if (TotalPages < 1) TotalPages = 1;
            // If the user is on page 3 and the points drop to 15, CurrentPage is set to 2. That
            // re-enters this method through OnCurrentPageChanged, and the nested call fills the
            // page before this call continues and fills it again with the same items.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedPoints.Clear();

            var query = (IEnumerable<BacnetPointDto>)Points;
            // Sorting applies only when both a column and a direction are set; otherwise the
            // points keep their insertion order.
            if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
            {
                // The keys are compared as objects, and each column yields a single key type. An
                // unknown column makes every key an empty string, and the stable OrderBy then
                // keeps the insertion order.
                if (SortDirection.Value == System.ComponentModel.ListSortDirection.Ascending)
                    query = query.OrderBy(p => GetPropertyValue(p, SortColumn));
                else
                    query = query.OrderByDescending(p => GetPropertyValue(p, SortColumn));
            }

            // Page 3 with a page size of 10 skips 20 points and takes the rest, up to 10, which is
            // points 21 to 23 out of 23.
            var pagedItems = query.Skip((CurrentPage - 1) * PageSize)
                                  .Take(PageSize);

            foreach (var p in pagedItems)
            {
                PaginatedPoints.Add(p);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            if (CurrentPage < TotalPages)
                CurrentPage++;
        }

        [RelayCommand]
        private void PreviousPage()
        {
            if (CurrentPage > 1)
                CurrentPage--;
        }

        [RelayCommand]
        private void FirstPage() => CurrentPage = 1;

        /// <summary>
        /// TotalPages is never below 1, so this always sets a valid page.
        /// </summary>
        [RelayCommand]
        private void LastPage() => CurrentPage = TotalPages;

        /// <summary>
        /// The column name is matched in GetPropertyValue without regard to case, so "Name" and
        /// "name" sort the same way.
        /// </summary>
        public void SortPoints(string column, System.ComponentModel.ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// DataType and Access are compared by their ToString text, so they sort alphabetically
        /// rather than by numeric value.
        /// </summary>
        private object GetPropertyValue(BacnetPointDto point, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;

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
}
