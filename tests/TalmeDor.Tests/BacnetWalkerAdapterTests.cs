/*
 * Runs the walker, which finds BACnet devices by Who-Is and I-Am and reads and writes their
 * objects, against agents of this program on loopback, so both ends of the exchange are real code.
 * The tests cover discovery, including which I-Am replies the walker takes as its own, and catalog
 * browsing with configured points ahead of discovered objects. They also cover reading a long
 * object list one index at a time, the throttled poll loop, reads and writes of configured points
 * with their error texts, and foreign-device registration.
 */
using System.IO.BACnet;
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using TalmeDor.Sources;
using static TalmeDor.Tests.TestNet;

namespace TalmeDor.Tests;

/// <summary>
/// The walker on 127.0.0.1 against an agent of this program on 0.0.0.0, which hears the walker's
/// Who-Is broadcast on lo.
/// </summary>
public class BacnetWalkerAdapterTests
{
    /// <summary>
    /// Starts an agent with the given number of Double analog values av1..avN. It then writes 21.5
    /// into av1 and -3 into av2 so reads have known values.
    /// </summary>
    private static async Task<(int Port, SourceAdapterBase Agent)> StartAgentAsync(int points = 2)
    {
        int port = FreePort();
        var agent = await StartAsync(Agent(port, "0.0.0.0", points: Enumerable.Range(1, points)
            .Select(i => Point($"av{i}", BacnetObjectTypes.OBJECT_ANALOG_VALUE, (uint)i, SourceValueType.Double)).ToArray()));
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "av1", Value = Double(21.5) });
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "av2", Value = Double(-3) });
        return (port, agent);
    }

    /// <summary>
    /// Two walker points, w1 and w2, bound to the agent's analog values 1 and 2 through its
    /// loopback endpoint.
    /// </summary>
    private static BacnetPointDto[] Points(int port) =>
    [
        Point("w1", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double, $"{Loopback}:{port}"),
        Point("w2", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 2, SourceValueType.Double, $"{Loopback}:{port}")
    ];

    [Fact]
    public async Task Start_discovers_the_agent_and_ignores_its_own_device_id_and_port()
    {
        var (port, agent) = await StartAgentAsync();
        var log = new RecordingLogger();
        // The port given to Walker is where its Who-Is is sent, as the two-device test shows by
        // listening there.
        var walker = await StartAsync(Walker(port), log);
        var sameId = new RecordingLogger();
        // This walker has the agent's device id 12345, so it must take the agent's I-Am for its
        // own.
        var walkerWithAgentId = await StartAsync(Walker(port, m => m.DeviceId = 12345), sameId);
        var samePort = new RecordingLogger();
        // This walker's local port is the agent's port, so it drops the I-Am by port.
        var walkerOnAgentPort = await StartAsync(Walker(port, m => m.Port = port), samePort);
        var otherAddress = new RecordingLogger();
        var walkerOnAgentPortElsewhere = await StartAsync(Walker(port, m => { m.HostOrUrl = "127.0.0.2"; m.Port = port; }), otherAddress);
        // Waits for the first three walkers only; the fourth is awaited separately below.
        await Until(() => log.Has("IAm Received!") && sameId.Has("Ignoring IAm from self") && samePort.Has("Ignoring IAm from self"));

        // The log line names the device id and the endpoint it answered from.
        Assert.True(log.Has($"IAm Received! Device 12345 at {Loopback}:{port}"));
        Assert.True(sameId.Has("Ignoring IAm from self (DeviceId 12345)"));
        Assert.False(sameId.Has("IAm Received"));
        Assert.True(samePort.Has($"Ignoring IAm from self port ({port})"));
        Assert.False(samePort.Has("IAm Received"));
        // The same port on another address is another device.
        await Until(() => otherAddress.Has("IAm"));
        Assert.True(otherAddress.Has($"IAm Received! Device 12345 at {Loopback}:{port}"));
        Assert.False(otherAddress.Has("Ignoring IAm"));
        foreach (var adapter in new[] { walker, walkerWithAgentId, walkerOnAgentPort, walkerOnAgentPortElsewhere, agent }) await adapter.StopAsync();
    }

    [Fact]
    public async Task Browse_lists_configured_points_first_then_the_discovered_objects()
    {
        // Three points on the agent, but the walker is configured with w1 alone.
        var (port, agent) = await StartAgentAsync(3);
        var walker = await StartAsync(Walker(port, points: Points(port)[..1]));

        // false skips discovery and lists the configured points only.
        Assert.Equal(["w1"], (await walker.BrowseCatalogAsync(false))!.Items.Select(i => i.Id));
        var items = (await walker.BrowseCatalogAsync(true))!.Items;

        // Discovered objects follow as dev{deviceId}_{type}_{instance}. Analog value 1 is absent
        // because w1 already covers it, and the device object is not listed.
        Assert.Equal(["w1", "dev12345_OBJECT_ANALOG_VALUE_2", "dev12345_OBJECT_ANALOG_VALUE_3"], items.Select(i => i.Id));
        // A discovered object's path is its device endpoint, then type:instance.
        Assert.Equal($"{Loopback}:{port}/OBJECT_ANALOG_VALUE:2", items[1].Path);
        // The configured point is flagged IsCached.
        Assert.True(items[0].IsCached);
        await walker.StopAsync();
        await agent.StopAsync();
    }

    [Fact]
    public async Task Browse_keeps_the_same_object_of_two_devices_apart()
    {
        // remotePort is where the walker sends its Who-Is; the UdpClient below is bound there, not
        // a device.
        int portA = FreePort(), portB = FreePort(), remotePort = FreePort();
        // Two agents, device ids 1 and 2, each hold analog value 1.
        var a = await StartAsync(Agent(portA, edit: m => m.DeviceId = 1, points: Point("a", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double)));
        var b = await StartAsync(Agent(portB, edit: m => m.DeviceId = 2, points: Point("b", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double)));
        var walker = await StartAsync(Walker(remotePort));
        // In a BBMD's place: it hears the walker's Who-Is broadcast and forwards it to both devices.
        using var bbmd = new UdpClient(new IPEndPoint(IPAddress.Any, remotePort));

        // The browse starts first so that its Who-Is is caught by the receive below.
        var browse = walker.BrowseCatalogAsync(true);
        var whoIs = await bbmd.ReceiveAsync().Within();
        var from = whoIs.RemoteEndPoint;
        // A Forwarded-NPDU (BVLC function 0x04). The 4-byte header gives way to a new one plus the
        // walker's 4 address bytes and big-endian port, so a Who-Is of L bytes becomes L + 6. The
        // high length byte stays 0, which holds while the message is under 256 bytes.
        byte[] forwarded = [0x81, 0x04, 0x00, (byte)(whoIs.Buffer.Length + 6), .. from.Address.GetAddressBytes(), (byte)(from.Port >> 8), (byte)from.Port, .. whoIs.Buffer[4..]];
        // Each agent gets the forward by unicast and answers the walker at the address it carries.
        foreach (var port in new[] { portA, portB }) await bbmd.SendAsync(forwarded, new IPEndPoint(IPAddress.Loopback, port));

        // Both replies name analog value 1, kept apart by the device id in each item id. They are
        // sorted because the agents may reply in either order.
        Assert.Equal(["dev1_OBJECT_ANALOG_VALUE_1", "dev2_OBJECT_ANALOG_VALUE_1"], (await browse)!.Items.Select(i => i.Id).Order());
        foreach (var adapter in new[] { walker, a, b }) await adapter.StopAsync();
    }

    [Fact]
    public async Task An_object_list_too_large_for_one_reply_is_read_index_by_index()
    {
        // 300 points plus the device object make an object list of 301 entries.
        var (port, agent) = await StartAgentAsync(300);
        var log = new RecordingLogger();
        var walker = await StartAsync(Walker(port), log);

        var items = (await walker.BrowseCatalogAsync(true))!.Items;

        Assert.True(log.Has("Device 12345 has 301 objects. Fetching individually..."));
        // The device object is left out, leaving the 300 points, the last at instance 300.
        Assert.Equal(300, items.Count);
        Assert.Equal($"{Loopback}:{port}/OBJECT_ANALOG_VALUE:300", items[^1].Path);
        await walker.StopAsync();
        await agent.StopAsync();
    }

    [Fact]
    public async Task The_poll_loop_publishes_the_agents_values_at_most_once_a_second()
    {
        var (port, agent) = await StartAgentAsync();
        var snapshots = new List<SourceValuesSnapshot>();
        var two = new TaskCompletionSource<bool>();
        // A 100 ms poll interval is far below the spacing asserted below, so that spacing comes
        // from how often values are published.
        var walker = await StartAsync(Walker(port, m => m.PollIntervalMs = 100, Points(port)));
        walker.ValuesPublished += (a, s) => { lock (snapshots) { snapshots.Add(s); if (snapshots.Count == 2) two.TrySetResult(true); } };
        await two.Task.Within(15000);
        await walker.StopAsync();
        // Count taken after the stop. It must be unchanged 1200 ms later, so nothing publishes
        // after StopAsync.
        int count = snapshots.Count;
        await Task.Delay(1200);

        Assert.Equal(count, snapshots.Count);
        // Consecutive snapshots are at least 0.9 s apart, a margin under one second.
        Assert.All(snapshots.Zip(snapshots.Skip(1)), p => Assert.True(p.Second.Timestamp - p.First.Timestamp >= TimeSpan.FromSeconds(0.9)));
        var values = snapshots[0].Values.ToDictionary(v => v.ItemId, v => v.Value!);
        // w1 is configured as Double but comes back typed Float, holding the agent's REAL 21.5.
        Assert.Equal((SourceValueType.Float, 21.5), (values["w1"].ValueType, values["w1"].DoubleValue));
        Assert.Equal(-3.0, values["w2"].DoubleValue);
        await agent.StopAsync();
    }

    [Fact]
    public async Task Read_returns_the_agents_value_and_leaves_out_a_device_that_does_not_answer()
    {
        var (port, agent) = await StartAgentAsync();
        // Points at a free port where nothing listens, so this device never answers.
        var dead = Point("dead", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double, $"{Loopback}:{FreePort()}");
        var walker = await StartAsync(Walker(port, m => m.PollIntervalMs = 60000, [.. Points(port), dead]));

        var read = await walker.ReadAsync(new SourceReadRequest { ItemId = "w1" });
        Assert.Equal(21.5, read.ItemValue!.Value!.DoubleValue);
        // av1 is the agent's id, unknown to the walker.
        Assert.Equal("Point not found.", (await walker.ReadAsync(new SourceReadRequest { ItemId = "av1" })).Error);
        // The silent device's point is left out of the refresh instead of failing it.
        Assert.Equal(["w2"], (await walker.RefreshValuesAsync(["w2", "dead"]))!.Values.Select(v => v.ItemId));
        await walker.StopAsync();
        await agent.StopAsync();
    }

    [Fact]
    public async Task A_write_reaches_the_agent_as_a_real()
    {
        var (port, agent) = await StartAgentAsync();
        // A point with no device endpoint, used for the error below.
        var noEndpoint = Point("noEndpoint", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Double);
        var walker = await StartAsync(Walker(port, m => m.PollIntervalMs = 60000, [.. Points(port), noEndpoint]));

        Assert.True((await walker.WriteAsync(new SourceWriteRequest { ItemId = "w1", Value = Double(12.5) })).Success);
        var stored = (await agent.ReadAsync(new SourceReadRequest { ItemId = "av1" })).ItemValue!.Value!;
        // The agent keeps the value as its point's type, Double, with 12.5.
        Assert.Equal((SourceValueType.Double, 12.5), (stored.ValueType, stored.DoubleValue));

        Assert.Equal("Device endpoint unknown for this point.", (await walker.WriteAsync(new SourceWriteRequest { ItemId = "noEndpoint", Value = Double(1) })).Error);
        // av1 is not among the walker's points.
        Assert.Equal("Point not found in monitored list.", (await walker.WriteAsync(new SourceWriteRequest { ItemId = "av1", Value = Double(1) })).Error);
        await walker.StopAsync();
        await agent.StopAsync();
    }

    [Fact]
    public async Task Test_connection_succeeds_on_a_free_port_and_stop_frees_the_socket()
    {
        int port = FreePort();
        // The local port is set to a known free port so the port can be bound again after the
        // stop.
        var walker = Create(Walker(FreePort(), m => m.Port = port));
        // TestConnectionAsync succeeds before StartAsync is ever called.
        Assert.True((await walker.TestConnectionAsync()).Success);

        await walker.StartAsync();
        await walker.StopAsync();
        // Binding the port again throws if StopAsync left the socket bound.
        using var rebind = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task With_a_bbmd_the_walker_registers_as_a_foreign_device()
    {
        using var bbmd = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var walker = await StartAsync(Walker(FreePort(), m =>
        {
            m.EnableBbmd = true;
            m.BbmdIpAddress = Loopback;
            m.BbmdPort = ((IPEndPoint)bbmd.Client.LocalEndPoint!).Port;
            m.BbmdTtl = 300;
        }));

        // Register-Foreign-Device with the TTL 0x012C = 300 seconds, as configured.
        Assert.Equal(new byte[] { 0x81, 0x05, 0x00, 0x06, 0x01, 0x2C }, (await bbmd.ReceiveAsync().Within()).Buffer);
        await walker.StopAsync();
    }
}
