/*
 * Runs the agent adapter as a BACnet device on a free loopback UDP port and probes it from
 * outside, through a client peer or a raw UdpClient, checking what goes out on the wire: Who-Is
 * filtering by device range, device and point properties, write acks and error PDUs, and
 * foreign-device registration with a BBMD. The engine-facing API of the same adapter is the other
 * side. Values written there are what the network reads, and a network write is stored and raised
 * through ValuesPublished. Each test starts its own agent and stops it at the end.
 */
using System.IO.BACnet;
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Sources;
using static TalmeDor.Tests.TestNet;

namespace TalmeDor.Tests;

public class BacnetAgentAdapterTests
{
    /// <summary>
    /// The agent under test answers as device 12345, as the I-Am and object-name asserts show.
    /// </summary>
    private static readonly BacnetObjectId Device = new(BacnetObjectTypes.OBJECT_DEVICE, 12345);
    private static readonly BacnetObjectId Analog = new(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1);
    private static readonly BacnetObjectId Binary = new(BacnetObjectTypes.OBJECT_BINARY_VALUE, 2);

    /// <summary>
    /// Two points of different types, so both the REAL and the BOOLEAN present-value paths are
    /// exercised. Their order fixes the object list as device, analog value 1, binary value 2.
    /// </summary>
    private static SourceDto TwoPoints(int port) => Agent(port, points:
    [
        Point("av1", BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, SourceValueType.Float),
        Point("bv2", BacnetObjectTypes.OBJECT_BINARY_VALUE, 2, SourceValueType.Bool)
    ]);

    [Fact]
    public async Task WhoIs_is_answered_inside_the_device_range_only()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        using var peer = Peer();
        var iams = new List<uint>();
        // The handler runs on the peer's receive side while the test reads the list, hence the
        // lock.
        peer.OnIam += (s, a, deviceId, m, seg, v) => { lock (iams) iams.Add(deviceId); };

        // 12345 lies outside 20000..30000, so the agent must stay silent.
        peer.WhoIs(20000, 30000, Address(port));
        // The agent answers in order, so an I-Am to that Who-Is would be in before this read's answer.
        peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_NAME);
        Assert.Empty(iams);
        // This range holds 12345, so exactly one I-Am is due.
        peer.WhoIs(12000, 13000, Address(port));
        await Until(() => iams.Count > 0);

        Assert.Equal([12345u], iams);
        await agent.StopAsync();
    }

    [Fact]
    public async Task Device_properties_and_object_list_are_served()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        using var peer = Peer();

        Assert.Equal("Norrelio Agent", peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_NAME)[0].Value);
        // Instance 4194303 is the wildcard device instance of the standard. The agent answers it
        // with its own identifier, device 12345.
        Assert.Equal(Device, peer.Read(port, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, 4194303), BacnetPropertyIds.PROP_OBJECT_IDENTIFIER)[0].Value);
        Assert.Equal(15u, peer.Read(port, Device, BacnetPropertyIds.PROP_VENDOR_IDENTIFIER)[0].Value);
        // Array index 0 asks for the length: the device object plus the two points gives 3.
        Assert.Equal(3u, peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_LIST, 0)[0].Value);
        // Without an index the whole list comes back, the device first and then the points in
        // configured order.
        Assert.Equal([Device, Analog, Binary], peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_LIST).Select(v => v.Value));
        // Indexes are 1-based, so 1 is the device and 2 the analog value.
        Assert.Equal(Analog, peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_LIST, 2)[0].Value);
        // Index 4 is past the length of 3; the read yields one value whose Value is null.
        Assert.Null(peer.Read(port, Device, BacnetPropertyIds.PROP_OBJECT_LIST, 4)[0].Value);
        await agent.StopAsync();
    }

    [Fact]
    public async Task Point_properties_follow_the_stored_value_and_the_point_type()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        using var peer = Peer();

        // Nothing has been written yet, so the present value reads as null.
        Assert.Null(peer.Read(port, Analog, BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "av1", Value = Double(21.5) });
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "bv2", Value = Double(1) });
        // The Float point's present value goes out as a REAL, so 21.5 comes back as 21.5f.
        Assert.Equal(21.5f, peer.Read(port, Analog, BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);
        // A Bool point holding a Double has no BoolValue: it reads false.
        Assert.Equal(false, peer.Read(port, Binary, BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);

        Assert.Equal("av1 name", peer.Read(port, Analog, BacnetPropertyIds.PROP_OBJECT_NAME)[0].Value);
        Assert.Equal("av1 text", peer.Read(port, Analog, BacnetPropertyIds.PROP_DESCRIPTION)[0].Value);
        // Status flags come back as four clear bits, printed through BacnetBitString.ToString as
        // 0000.
        Assert.Equal("0000", peer.Read(port, Analog, BacnetPropertyIds.PROP_STATUS_FLAGS)[0].Value!.ToString());
        // The priority array reports 16 slots at index 0. Read whole, it gives 16 values, all
        // null.
        Assert.Equal(16u, peer.Read(port, Analog, BacnetPropertyIds.PROP_PRIORITY_ARRAY, 0)[0].Value);
        var priorities = peer.Read(port, Analog, BacnetPropertyIds.PROP_PRIORITY_ARRAY);
        Assert.Equal(16, priorities.Count);
        Assert.All(priorities, v => Assert.Null(v.Value));
        // Analog input 9 is not configured, so its present value reads as null.
        Assert.Null(peer.Read(port, new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_INPUT, 9), BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);
        // Local date is a device property; asked of a point it gives null.
        Assert.Null(peer.Read(port, Analog, BacnetPropertyIds.PROP_LOCAL_DATE)[0].Value);
        await agent.StopAsync();
    }

    [Fact]
    public async Task A_network_write_of_present_value_is_acked_stored_and_published()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        // TrySetResult keeps only the first snapshot, the one raised by the network write below.
        var published = new TaskCompletionSource<SourceValuesSnapshot>();
        agent.ValuesPublished += (a, snapshot) => published.TrySetResult(snapshot);
        using var peer = Peer();

        // True means the agent acknowledged the write.
        Assert.True(peer.WritePropertyRequest(Address(port), Analog, BacnetPropertyIds.PROP_PRESENT_VALUE,
            [new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, 7.25f)]));

        // The snapshot holds only the written point.
        var value = Assert.Single((await published.Task.Within()).Values);
        Assert.Equal(("av1", 7.25), (value.ItemId, value.Value!.DoubleValue));
        // The engine side reads back the network-written value as the double 7.25.
        Assert.Equal(7.25, (await agent.ReadAsync(new SourceReadRequest { ItemId = "av1" })).ItemValue!.Value!.DoubleValue);

        // A value of another type is kept as the point's type: SIGNED 7 on the Float point, ENUMERATED 1 on the Bool one.
        Assert.True(peer.WritePropertyRequest(Address(port), Analog, BacnetPropertyIds.PROP_PRESENT_VALUE,
            [new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT, 7)]));
        Assert.True(peer.WritePropertyRequest(Address(port), Binary, BacnetPropertyIds.PROP_PRESENT_VALUE,
            [new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 1u)]));
        // Read back, SIGNED 7 gives REAL 7f and ENUMERATED 1 gives true.
        Assert.Equal(7f, peer.Read(port, Analog, BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);
        Assert.Equal(true, peer.Read(port, Binary, BacnetPropertyIds.PROP_PRESENT_VALUE)[0].Value);
        await agent.StopAsync();
    }

    [Fact]
    public async Task Writes_other_than_present_value_or_to_unknown_objects_get_their_error_on_the_wire()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        // A raw socket instead of the peer lets the reply bytes be compared exactly. Port 0 takes
        // any free port.
        using var raw = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        // The object identifier packs the type into its top 10 bits. For a type below 64, the
        // first byte is type >> 2 and the second is type << 6. For example, type 2 gives 0x00,
        // 0x80, with instance 1 in the last bytes. 0x19 is context tag 1 of length one, holding
        // the property id.
        async Task<byte[]> Write(byte objectType, byte property)
        {
            // WriteProperty of REAL 1.0 to (objectType, 1), invoke id 9, as the standard encodes it.
            byte[] request = [0x81, 0x0A, 0x00, 0x19, 0x01, 0x04, 0x00, 0x05, 0x09, 0x0F,
                0x0C, (byte)(objectType >> 2), (byte)(objectType << 6), 0x00, 0x01, 0x19, property,
                0x3E, 0x44, 0x3F, 0x80, 0x00, 0x00, 0x3F];
            await raw.SendAsync(request, new IPEndPoint(IPAddress.Loopback, port));
            // Drops the four-byte BVLC header and the two-byte NPDU, leaving only the APDU to
            // compare.
            return (await raw.ReceiveAsync().Within()).Buffer[6..];
        }

        // Error PDU: invoke id, service, then error class and code as enumerated values.
        Assert.Equal(new byte[] { 0x50, 0x09, 0x0F, 0x91, 0x02, 0x91, 40 }, await Write(2, 77));
        // 0x50 is the Error PDU type and 0x91 a one-byte enumerated tag. A name write (77) to the
        // configured analog value gives class property (2) and code write-access-denied (40).
        // Analog input 1 is not configured, so here the class is object (1) and the code
        // unknown-object (31).
        Assert.Equal(new byte[] { 0x50, 0x09, 0x0F, 0x91, 0x01, 0x91, 31 }, await Write(0, 85));
        // A present-value write to the configured analog value gets a SimpleACK (0x20) with invoke
        // id 9 and service 15.
        Assert.Equal(new byte[] { 0x20, 0x09, 0x0F }, await Write(2, 85));
        await agent.StopAsync();
    }

    [Fact]
    public async Task With_a_bbmd_the_agent_registers_as_a_foreign_device()
    {
        // Plays the BBMD on a free loopback port; the agent is pointed at it below.
        using var bbmd = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int bbmdPort = ((IPEndPoint)bbmd.Client.LocalEndPoint!).Port;
        var agent = await StartAsync(Agent(FreePort(), edit: m =>
        {
            m.EnableBbmd = true;
            m.BbmdIpAddress = Loopback;
            m.BbmdPort = bbmdPort;
            m.BbmdTtl = 600;
        }));

        // Register-Foreign-Device: BVLC type 0x81, function 0x05, length 6, then the TTL as two
        // big-endian bytes, 0x0258 = 600 seconds as configured.
        Assert.Equal(new byte[] { 0x81, 0x05, 0x00, 0x06, 0x02, 0x58 }, (await bbmd.ReceiveAsync().Within()).Buffer);
        await agent.StopAsync();
    }

    [Fact]
    public async Task A_bad_host_faults_the_start_and_a_stop_frees_the_port()
    {
        var bad = Create(Agent(FreePort(), "not-an-address"));
        var states = new List<SourceConnectionState>();
        bad.ConnectionStateChanged += (a, state, message) => states.Add(state);
        // StartAsync completes without throwing and reports the bad host only through one Faulted
        // state change.
        await bad.StartAsync();
        Assert.Equal([SourceConnectionState.Faulted], states);

        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        await agent.StopAsync();
        // Binding the same port again throws if StopAsync left the socket bound.
        using var rebind = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task The_engine_side_browses_refreshes_reads_writes_and_tests()
    {
        int port = FreePort();
        var agent = await StartAsync(TwoPoints(port));
        var published = new List<SourceValuesSnapshot>();
        agent.ValuesPublished += (a, snapshot) => published.Add(snapshot);

        // false browses without discovery, so the catalog is the configured points in order.
        var catalog = await agent.BrowseCatalogAsync(false);
        Assert.Equal(["av1", "bv2"], catalog!.Items.Select(i => i.Id));
        // The path is built from object type 2 and instance 1.
        Assert.Equal("Type2/Inst1", catalog.Items[0].Path);
        // No value is stored yet, so the read fails.
        Assert.False((await agent.ReadAsync(new SourceReadRequest { ItemId = "av1" })).Success);

        Assert.True((await agent.WriteAsync(new SourceWriteRequest { ItemId = "av1", Value = Double(3) })).Success);
        // The bv2 write fills the second point for the refresh below.
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "bv2", Value = Double(4) });
        Assert.Equal(3.0, (await agent.ReadAsync(new SourceReadRequest { ItemId = "av1" })).ItemValue!.Value!.ToObject());
        // The first published snapshot is the one raised by the av1 write.
        Assert.Equal("av1", published[0].Values[0].ItemId);

        // A null list asks for every point and is flagged as a full snapshot. The ids are compared
        // sorted.
        var all = await agent.RefreshValuesAsync(null);
        Assert.True(all!.FullSnapshot);
        Assert.Equal(["av1", "bv2"], all.Values.Select(v => v.ItemId).Order());
        // An unknown id is dropped from the result, not reported.
        var some = await agent.RefreshValuesAsync(["bv2", "missing"]);
        Assert.Equal(["bv2"], some!.Values.Select(v => v.ItemId));
        // The refresh result is the very snapshot that was last published.
        Assert.Same(some, published[^1]);

        Assert.True((await agent.TestConnectionAsync()).Success);
        await agent.StopAsync();
    }
}
