/*
 * Hosts call the public methods, each of which forwards to an abstract On… method. Adapters report
 * back through SetConnectionStateAsync and PublishValuesSnapshotAsync, which raise the events
 * synchronously on the calling thread. Only RefreshValuesAsync adds behaviour of its own: it
 * publishes whatever it fetched.
 */
using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources;

/// <summary>
/// What every source adapter shares: its definition and capabilities, the public calls a host
/// makes, each running the adapter's own On… method, and the two events the host listens to.
/// </summary>
public abstract class SourceAdapterBase
{
    protected SourceAdapterBase(SourceDto definition, SourceCapabilities capabilities)
    {
        Definition = definition;
        Capabilities = capabilities;
    }

    /// <summary>
    /// The definition is kept by reference, so later changes to that SourceDto show through
    /// SourceId and SourceName.
    /// </summary>
    public SourceDto Definition { get; }
    public SourceCapabilities Capabilities { get; }
    public Guid SourceId => Definition.Id;
    public string SourceName => Definition.Name;

    /// <summary>Raised with the new state and its message, error and detail in one text.</summary>
    public event Action<SourceAdapterBase, SourceConnectionState, string?>? ConnectionStateChanged;

    /// <summary>Raised with every snapshot the adapter publishes.</summary>
    public event Action<SourceAdapterBase, SourceValuesSnapshot>? ValuesPublished;

    public Task StartAsync(CancellationToken ct = default) => OnStartAsync(ct);
    public Task StopAsync(CancellationToken ct = default) => OnStopAsync(ct);

    public Task<SourceCatalogSnapshot?> BrowseCatalogAsync(bool forceRefresh, CancellationToken ct = default) =>
        OnBrowseCatalogAsync(forceRefresh, ct);

    public async Task<SourceValuesSnapshot?> RefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct = default)
    {
        // A null snapshot is returned without raising ValuesPublished; a non-null one is published
        // before the caller receives it.
        var snapshot = await OnRefreshValuesAsync(itemIds, ct).ConfigureAwait(false);
        if (snapshot != null) await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);
        return snapshot;
    }

    public Task<SourceReadResult> ReadAsync(SourceReadRequest request, CancellationToken ct = default) => OnReadAsync(request, ct);
    public Task<SourceWriteResult> WriteAsync(SourceWriteRequest request, CancellationToken ct = default) => OnWriteAsync(request, ct);
    public Task<SourceTestResult> TestConnectionAsync(CancellationToken ct = default) => OnTestConnectionAsync(ct);

    protected abstract Task OnStartAsync(CancellationToken ct);
    protected abstract Task OnStopAsync(CancellationToken ct);
    protected abstract Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct);
    protected abstract Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct);
    protected abstract Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct);
    protected abstract Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct);
    protected abstract Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct);

    protected Task SetConnectionStateAsync(SourceConnectionState state, string? message, Exception? error = null, string? detail = null)
    {
        // Null or empty parts are dropped and the rest are joined with spaces. For example,
        // message "Connect failed", an exception with message "timeout" and no detail give
        // "Connect failed timeout". With nothing set, the text is empty, not null.
        var text = string.Join(" ", new[] { message, error?.Message, detail }.Where(t => !string.IsNullOrEmpty(t)));
        // Handlers run before the completed task is returned, so an exception from a handler
        // reaches the adapter code that called this method.
        ConnectionStateChanged?.Invoke(this, state, text);
        return Task.CompletedTask;
    }

    protected Task PublishValuesSnapshotAsync(SourceValuesSnapshot snapshot)
    {
        // Subscribers run inline here too, and with no subscriber the call does nothing.
        ValuesPublished?.Invoke(this, snapshot);
        return Task.CompletedTask;
    }
}
