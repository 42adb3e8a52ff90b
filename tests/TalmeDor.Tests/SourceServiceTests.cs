/*
 * Runs a real SourceService on its own named pipe and sends it requests as IpcRequestEnvelopes,
 * the way a client would. Each test checks the effect through the response, the JSON sources file
 * the service was given, or a live BACnet peer on loopback. The BACnet agent and walker factories
 * are registered under the source types the service looks up, and setup must finish before any
 * request is sent. Teardown cancels the serving loop before it stops adapters and deletes the
 * file.
 */
using System.IO.BACnet;
using System.Text.Json;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Bacnet;
using static TalmeDor.Tests.TestNet;

namespace TalmeDor.Tests;

/// <summary>
/// The service on a pipe of its own, asked as the GUI's IpcClient asks it.
/// </summary>
public class SourceServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so a fresh GUID gives every test its own pipe and
    /// servers from other tests can't answer it.
    /// </summary>
    private readonly string _pipe = "Norrelio.Tests." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// GetTempFileName creates an empty file. InitializeAsync overwrites it with an empty JSON
    /// array so the service starts with no sources.
    /// </summary>
    private readonly string _sourcesPath = Path.GetTempFileName();
    private readonly CancellationTokenSource _stop = new();
    private SourceService _service = null!;
    private Task _serving = Task.CompletedTask;

    public Task InitializeAsync()
    {
        File.WriteAllText(_sourcesPath, "[]");
        var factories = new Dictionary<string, ISourceAdapterFactory>
        {
            ["norrelio.plugin.bacnetagent"] = new BacnetAgentAdapterFactory(NullAviLogger.Instance),
            ["norrelio.plugin.bacnetwalker"] = new BacnetWalkerAdapterFactory(NullAviLogger.Instance)
        };
        _service = new SourceService(_sourcesPath, factories, NullAviLogger.Instance);
        // Not awaited: the serving loop keeps running in the background until _stop is cancelled,
        // and DisposeAsync awaits it.
        _serving = _service.ServeAsync(_pipe, _stop.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Stops accepting requests first, so no upsert can start a new adapter after StopAllAsync
        // has run.
        _stop.Cancel();
        await _serving;
        await _service.StopAllAsync();
        File.Delete(_sourcesPath);
    }

    /// <summary>
    /// Sends one request on this test's pipe and returns the service's reply.
    /// </summary>
    private Task<IpcResponseEnvelope> SendAsync(IpcCommand command, object payload) =>
        IpcPipe.SendAsync(new IpcRequestEnvelope { Command = command, Payload = payload, ClientId = "tests" }, default, _pipe);

    [Fact]
    public async Task Upsert_writes_the_sources_file_and_starts_the_adapter()
    {
        int port = FreePort();
        var source = Agent(port);

        var response = await SendAsync(IpcCommand.UpsertSource, new UpsertSourceRequest { Source = source });

        Assert.Equal(IpcResponseCode.Ok, response.Code);
        var saved = Assert.Single(JsonSerializer.Deserialize<List<SourceDto>>(File.ReadAllText(_sourcesPath))!);
        // Comparing tuples checks the id and the encoded device id in a single assertion.
        Assert.Equal((source.Id, source.Settings["bacnet.agent.deviceId"]), (saved.Id, saved.Settings["bacnet.agent.deviceId"]));
        // A separate BACnet client on loopback reads the device object's name from the agent's
        // port, which shows the adapter was started and is answering.
        using var peer = Peer();
        Assert.Equal("Norrelio Agent", peer.Read(port, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, 12345), BacnetPropertyIds.PROP_OBJECT_NAME)[0].Value);
    }

    [Fact]
    public async Task Two_new_sources_created_as_the_plugins_create_them_are_both_kept()
    {
        foreach (var port in new[] { FreePort(), FreePort() })
        {
            var created = new SourceDto { SourceType = "norrelio.plugin.bacnetagent" };
            // The id is taken from a newly built SourceDto rather than the one Agent assigns. Two
            // such upserts must both end up in the file.
            var source = Agent(port, edit: m => m.Id = created.Id);
            Assert.Equal(IpcResponseCode.Ok, (await SendAsync(IpcCommand.UpsertSource, new UpsertSourceRequest { Source = source })).Code);
        }

        Assert.Equal(2, JsonSerializer.Deserialize<List<SourceDto>>(File.ReadAllText(_sourcesPath))!.Count);
    }

    [Fact]
    public async Task Test_connection_answers_success_or_the_adapters_detail()
    {
        var good = await SendAsync(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Agent(FreePort()) });
        // A host that can't be parsed as an address makes the adapter's test fail, and the reply
        // should carry its detail text.
        var bad = await SendAsync(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Agent(FreePort(), "not-an-address") });

        Assert.True(IpcPayload.As<TestSourceConnectionResponse>(good.Payload)!.Success);
        var failed = IpcPayload.As<TestSourceConnectionResponse>(bad.Payload)!;
        Assert.False(failed.Success);
        Assert.False(string.IsNullOrEmpty(failed.Detail));
    }

    [Fact]
    public async Task Browse_returns_the_catalog_of_a_temporary_adapter()
    {
        // One analog value point is selected, and the catalog should list exactly its id.
        var source = Agent(FreePort(), points: [Point("av1", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double)]);

        var response = await SendAsync(IpcCommand.BrowseSourceCatalog, new BrowseSourceCatalogRequest { Source = source, ForceRefresh = true });

        var browse = IpcPayload.As<BrowseSourceCatalogResponse>(response.Payload)!;
        Assert.True(browse.Success);
        Assert.Equal(["av1"], browse.Catalog!.Items.Select(i => i.Id));
    }

    [Fact]
    public async Task A_source_type_without_a_plugin_answers_error()
    {
        var source = new SourceDto { Id = Guid.NewGuid(), Name = "odd", SourceType = "norrelio.plugin.unknown" };

        var response = await SendAsync(IpcCommand.UpsertSource, new UpsertSourceRequest { Source = source });

        // An unregistered source type is rejected with this exact message.
        Assert.Equal((IpcResponseCode.Error, "No plugin for source type 'norrelio.plugin.unknown'."), (response.Code, response.ErrorMessage));
        // The file still holds the initial empty array, so nothing is saved for a rejected source.
        Assert.Equal("[]", File.ReadAllText(_sourcesPath));
    }
}
