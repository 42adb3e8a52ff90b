/*
 * Helpers shared by the BACnet tests: free loopback ports, BACnet addresses, a client peer,
 * sources encoded by the agent and walker codecs, adapter creation, and wait helpers that fail a
 * test on timeout. RecordingLogger keeps every logged message so a test can search for one later.
 */
using System.IO.BACnet;
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using ElviZo.Logging;
using TalmeDor.Sources;
using TalmeDor.Sources.Bacnet;

namespace TalmeDor.Tests;

/// <summary>
/// Sockets on 127.0.0.1, agents built as the service builds them, and a BACnet peer.
/// </summary>
internal static class TestNet
{
    public const string Loopback = "127.0.0.1";

    public static int FreePort()
    {
        // Binding to port 0 makes the OS choose a free port. The socket is closed on dispose,
        // which frees the port for the caller to use.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public static BacnetAddress Address(int port) =>
        new(BacnetAddressTypes.IP, 0, [127, 0, 0, 1, (byte)(port >> 8), (byte)port]);

    public static BacnetClient Peer(int port = 0)
    {
        // The timeout is 500 and there are 2 retries. Port 0 lets the peer bind any free local
        // port on loopback.
        var client = new BacnetClient(new BacnetIpUdpProtocolTransport(port, false, false, 1472, Loopback), 500, 2);
        client.Start();
        return client;
    }

    public static BacnetPointDto Point(string id, BacnetObjectTypes type, uint instance, SourceValueType dataType, string endpoint = "") =>
        new() { Id = id, Name = id + " name", Description = id + " text", ObjectType = (uint)type, Instance = instance, DataType = dataType, DeviceEndpoint = endpoint };

    public static SourceDto Agent(int port, string host = Loopback, Action<BacnetAgentEditorModel>? edit = null, params BacnetPointDto[] points)
    {
        // The edit runs after the defaults are set and before encoding, so it can override any
        // field, including Id.
        var model = new BacnetAgentEditorModel { Id = Guid.NewGuid(), Name = "agent", HostOrUrl = host, Port = port, SelectedPoints = points.ToList() };
        edit?.Invoke(model);
        return BacnetAgentSettingsCodec.ToSourceDto(model);
    }

    public static SourceDto Walker(int remotePort, Action<BacnetWalkerEditorModel>? edit = null, params BacnetPointDto[] points)
    {
        var model = new BacnetWalkerEditorModel { Id = Guid.NewGuid(), Name = "walker", HostOrUrl = Loopback, Port = 0, RemotePort = remotePort, SelectedPoints = points.ToList() };
        edit?.Invoke(model);
        return BacnetWalkerSettingsCodec.ToSourceDto(model);
    }

    public static SourceAdapterBase Create(SourceDto source, IAviLogger? log = null)
    {
        log ??= NullAviLogger.Instance;
        // Any source type other than the walker is built by the agent factory.
        return source.SourceType == "norrelio.plugin.bacnetwalker"
            ? new BacnetWalkerAdapterFactory(log).Create(source)
            : new BacnetAgentAdapterFactory(log).Create(source);
    }

    public static async Task<SourceAdapterBase> StartAsync(SourceDto source, IAviLogger? log = null)
    {
        var adapter = Create(source, log);
        await adapter.StartAsync();
        return adapter;
    }

    /// <summary>
    /// uint.MaxValue as the array index asks for the whole property. A failed read fails the test
    /// with a message naming the object and property.
    /// </summary>
    public static IList<BacnetValue> Read(this BacnetClient peer, int port, BacnetObjectId id, BacnetPropertyIds property, uint index = uint.MaxValue)
    {
        Assert.True(peer.ReadPropertyRequest(Address(port), id, property, out var values, 0, index), $"read {id} {property}");
        return values;
    }

    public static SourceValueData Double(double value) => new() { ValueType = SourceValueType.Double, DoubleValue = value };

    public static async Task<T> Within<T>(this Task<T> task, int ms = 5000)
    {
        // If the delay finishes first, WhenAny returns the delay task and Assert.Same fails. The
        // delay itself is never cancelled.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(ms)));
        return await task;
    }

    /// <summary>Waits until the condition holds, checking it every 20 ms for at most ms.</summary>
    public static async Task Until(Func<bool> condition, int ms = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition() && DateTime.UtcNow < end) await Task.Delay(20);
        // The condition is checked once more after the deadline, so a condition that never holds
        // fails the test.
        Assert.True(condition());
    }
}

/// <summary>
/// Keeps every line logged, so a test can see what an adapter reports.
/// </summary>
internal class RecordingLogger : IAviLogger
{
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();

    /// <summary>
    /// Returns the same instance, so loggers for every region write to one queue.
    /// </summary>
    public IAviLogger ForRegion(string region) => this;
    public void Trace(string message) => Lines.Enqueue(message);
    public void Debug(string message) => Lines.Enqueue(message);
    public void Info(string message) => Lines.Enqueue(message);
    public void Warn(string message) => Lines.Enqueue(message);
    public void Error(string message) => Lines.Enqueue(message);
    /// <summary>
    /// Only the message is kept, and the exception is dropped.
    /// </summary>
    public void Error(Exception exception, string message) => Lines.Enqueue(message);

    /// <summary>
    /// Matches any logged line that contains the text as a substring.
    /// </summary>
    public bool Has(string part) => Lines.Any(l => l.Contains(part));
}
