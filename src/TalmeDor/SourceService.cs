/*
 * Holds the configured sources, loaded once from a JSON file, and keeps a running adapter for each
 * enabled source. Program calls StartAllAsync, then ServeAsync, then StopAllAsync once the serve
 * loop ends. ServeAsync accepts one pipe connection after another and answers each on its own task
 * through HandleAsync. Upserts rewrite the file and restart that source's adapter under a
 * one-at-a-time lock. Connection tests and catalog browses use a short-lived adapter that never
 * joins the running set.
 */
using System.IO.Pipes;
using System.Text.Json;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor;

/// <summary>
/// Runs an adapter for each enabled source of the sources file and answers the GUI's requests on
/// the IPC pipe.
/// </summary>
public class SourceService
{
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    private readonly string _sourcesPath;
    private readonly IReadOnlyDictionary<string, ISourceAdapterFactory> _factories;
    private readonly IAviLogger _log;
    private readonly List<SourceDto> _sources;
    private readonly Dictionary<Guid, SourceAdapterBase> _running = new();
    /// <summary>
    /// Lets only one UpsertAsync run at a time, because connections are answered concurrently and
    /// the list, the file and _running all change there.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SourceService(string sourcesPath, IReadOnlyDictionary<string, ISourceAdapterFactory> factories, IAviLogger log)
    {
        _sourcesPath = sourcesPath;
        _factories = factories;
        _log = log;
        // A missing or unreadable file throws here and stops the service; a file holding JSON null
        // gives an empty list.
        _sources = JsonSerializer.Deserialize<List<SourceDto>>(File.ReadAllText(sourcesPath)) ?? new();
    }

    public async Task StartAllAsync()
    {
        foreach (var source in _sources.Where(s => s.Enabled))
        {
            // An enabled source of an unknown type is only logged, so the other sources still
            // start; an adapter that throws while starting ends the whole loop.
            if (_factories.ContainsKey(source.SourceType)) await StartAsync(source);
            else _log.Warn($"Source '{source.Name}' skipped: no plugin for type '{source.SourceType}'.");
        }
    }

    public async Task StopAllAsync()
    {
        foreach (var adapter in _running.Values) await adapter.StopAsync();
        _running.Clear();
    }

    private async Task StartAsync(SourceDto source)
    {
        var adapter = Create(source);
        adapter.ConnectionStateChanged += (a, state, message) => _log.Info($"[{a.SourceName}] {state}: {message}");
        adapter.ValuesPublished += (a, snapshot) =>
        {
            foreach (var value in snapshot.Values) _log.Info($"[{a.SourceName}] {value.ItemId} = {value.Value?.ToObject()}");
        };
        // The adapter is registered before it starts, so it stays in _running, and is stopped
        // later, even when its StartAsync throws.
        _running[source.Id] = adapter;
        await adapter.StartAsync();
    }

    private SourceAdapterBase Create(SourceDto source) => Factory(source).Create(source);

    private ISourceAdapterFactory Factory(SourceDto source) =>
        _factories.TryGetValue(source.SourceType, out var factory)
            ? factory
            : throw new InvalidOperationException($"No plugin for source type '{source.SourceType}'.");

    /// <summary>
    /// Serves the pipe until ct is cancelled: one request and one response per connection.
    /// </summary>
    public async Task ServeAsync(string pipeName, CancellationToken ct)
    {
        _log.Info($"IPC pipe '{pipeName}' is listening.");
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // The instance that was still waiting when ct was cancelled has no client, so it
                // is disposed here; connected instances dispose themselves in AnswerAsync.
                await pipe.DisposeAsync();
                break;
            }
            // Not awaited, so the loop goes straight back to listening and several connections can
            // be answered at once.
            _ = AnswerAsync(pipe, ct);
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                var request = await IpcPipe.ReadLineAsync<IpcRequestEnvelope>(pipe, ct);
                // A client that closes without sending a line gets no answer.
                if (request != null) await IpcPipe.WriteLineAsync(pipe, await HandleAsync(request), ct);
            }
            catch (Exception ex)
            {
                _log.Warn($"IPC connection dropped: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Every failure is caught below and returned as an Error envelope carrying the exception
    /// message. That includes a payload that As cannot map, whose null fails at the first member
    /// access.
    /// </summary>
    public async Task<IpcResponseEnvelope> HandleAsync(IpcRequestEnvelope request)
    {
        try
        {
            switch (request.Command)
            {
                case IpcCommand.UpsertSource:
                    await UpsertAsync(IpcPayload.As<UpsertSourceRequest>(request.Payload)!.Source);
                    return new IpcResponseEnvelope { Code = IpcResponseCode.Ok };

                case IpcCommand.TestSourceConnection:
                    // The adapter is built for this one test and is neither started nor stopped;
                    // the result's Error text becomes the response's Detail.
                    var test = await Create(IpcPayload.As<TestSourceConnectionRequest>(request.Payload)!.Source).TestConnectionAsync();
                    return Ok(new TestSourceConnectionResponse { Success = test.Success, Detail = test.Error });

                case IpcCommand.BrowseSourceCatalog:
                    var browse = IpcPayload.As<BrowseSourceCatalogRequest>(request.Payload)!;
                    var adapter = Create(browse.Source);
                    // The throwaway adapter is started before browsing and stopped in finally,
                    // even when browsing throws, and it is never added to _running.
                    await adapter.StartAsync();
                    try
                    {
                        var catalog = await adapter.BrowseCatalogAsync(browse.ForceRefresh);
                        // A null catalog still gives an Ok envelope; the failure is reported
                        // inside the payload, with Success false.
                        return Ok(new BrowseSourceCatalogResponse { Success = catalog != null, Catalog = catalog, Error = catalog == null ? "The source gave no catalog." : null });
                    }
                    finally
                    {
                        await adapter.StopAsync();
                    }

                default:
                    throw new NotSupportedException($"Unknown command {request.Command}.");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"{request.Command} from {request.ClientId} failed: {ex.Message}");
            return new IpcResponseEnvelope { Code = IpcResponseCode.Error, ErrorMessage = ex.Message };
        }
    }

    private static IpcResponseEnvelope Ok(object payload) => new() { Code = IpcResponseCode.Ok, Payload = payload };

    /// <summary>
    /// Adds or replaces the source by Id, writes the sources file, and restarts its adapter.
    /// </summary>
    private async Task UpsertAsync(SourceDto source)
    {
        // Resolves the factory before taking the lock, so an unknown source type fails before the
        // list or the file changes.
        _ = Factory(source);
        await _lock.WaitAsync();
        try
        {
            // Removing by Id before adding keeps Ids unique. A replaced source moves to the end of
            // the list, and the whole list is written out again.
            _sources.RemoveAll(s => s.Id == source.Id);
            _sources.Add(source);
            await File.WriteAllTextAsync(_sourcesPath, JsonSerializer.Serialize(_sources, FileOptions));
            if (_running.Remove(source.Id, out var old)) await old.StopAsync();
            // A source that is now disabled stays stopped; an enabled one gets a new adapter built
            // from the new definition.
            if (source.Enabled) await StartAsync(source);
        }
        finally
        {
            _lock.Release();
        }
    }
}
