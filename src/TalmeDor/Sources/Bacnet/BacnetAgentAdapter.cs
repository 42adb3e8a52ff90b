/*
 * Exposes configured points as a BACnet/IP device whose values live in an in-memory store that
 * both the network side and the host engine use. OnStartAsync binds a UDP socket, starts a
 * BacnetClient and attaches the Who-Is, ReadProperty and WriteProperty handlers; OnStopAsync
 * disposes both so that a later start can bind again. Network reads answer device properties and
 * each point's properties from the configuration, and take present values from the store. Network
 * writes to a present value convert the value, store it and publish it. Engine-side writes, reads
 * and refreshes go through the same store keyed by point Id, so a value written on one side is
 * seen by the other.
 */
using System.Collections.Concurrent;
using System.IO.BACnet;
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using ElviZo.Logging;

namespace TalmeDor.Sources.Bacnet;

/// <summary>
/// Source adapter for exposing data from Norrelio as a BACnet Device.
/// </summary>
public class BacnetAgentAdapter : SourceAdapterBase
{
    /// <summary>
    /// Editor model decoded once in the constructor. DeviceId, Port, HostOrUrl and SelectedPoints
    /// are read from it on every request, and it is not reloaded while the adapter lives.
    /// </summary>
    private readonly BacnetAgentEditorModel _config;
    /// <summary>
    /// Created in OnStartAsync only after the transport is running, and set back to null by
    /// OnStopAsync. It stays null if binding fails.
    /// </summary>
    private BacnetClient? _client;
    private readonly IAviLogger _log;
    /// <summary>
    /// Current value of each point, keyed by point Id. This is the same Id used as ItemId in the
    /// catalog, in snapshots and in read and write requests. Network writes and OnWriteAsync fill
    /// it, while the present-value handler and engine reads use it. It is empty at construction and
    /// is not cleared on stop, so values survive a restart of the same instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceValueData> _store = new();
    /// <summary>
    /// Null until binding succeeds, and null again after a failed bind or a stop.
    /// OnTestConnectionAsync builds its own transport instead of using this one.
    /// </summary>
    private BacnetIpUdpProtocolTransport? _transport;

    /// <summary>
    /// Declares browse, read and write capabilities but no command execution. The settings are
    /// decoded from the definition once, here.
    /// </summary>
    public BacnetAgentAdapter(SourceDto definition, IAviLogger? log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = false
        })
    {
        // A missing logger becomes the null logger, so the rest of the class logs without null
        // checks.
        _log = log?.ForRegion("BACnetAgent") ?? NullAviLogger.Instance;
        _log.Info($"[{SourceName}] Adapter instance created.");
        _config = BacnetAgentSettingsCodec.ToEditorModel(definition);
    }

    /// <summary>
    /// Startup runs in this order: resolve the address and port, bind a socket and place it inside
    /// the transport, start the transport, attach handlers and start the client, optionally
    /// register with a BBMD, then report Idle.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        try
        {
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            _log.Info($"[{SourceName}] Starting BACnet Agent (ID: {_config.DeviceId}, PID: {pid}) on port {_config.Port} with {_config.SelectedPoints.Count} points.");
            
            UdpClient? udpClient = null;
            try
            {
                // Port 0 means not configured and falls back to 47808, the standard BACnet/IP UDP
                // port. Any other value is used as given.
                int bindPort = _config.Port == 0 ? 47808 : _config.Port;
                var bindIp = string.IsNullOrWhiteSpace(_config.HostOrUrl) || _config.HostOrUrl == "0.0.0.0" 
                    ? IPAddress.Any 
                    : IPAddress.Parse(_config.HostOrUrl);

                // The transport gets the bind address as text. Its sockets are then replaced by
                // the one bound below, before Start is called.
                _transport = new BacnetIpUdpProtocolTransport(
                    bindPort, 
                    false, 
                    false, 
                    1472, 
                    bindIp.ToString()
                );
                
                udpClient = new UdpClient();
                // ExclusiveAddressUse has to be set before Bind, because changing it on a bound
                // socket throws.
                udpClient.ExclusiveAddressUse = false;
                udpClient.Client.Bind(new IPEndPoint(bindIp, bindPort));
                // Replace the transport's internal UdpClient fields with the socket bound above.
                var fields = typeof(BacnetIpUdpProtocolTransport).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Every non-public instance field of type UdpClient declared on this type gets the
                // same socket, so the transport works through this one bound endpoint.
                foreach (var f in fields.Where(f => f.FieldType == typeof(UdpClient)))
                {
                    f.SetValue(_transport, udpClient);
                }

                // Start is called only after the swap, so the transport starts on the replaced
                // socket.
                _transport.Start();
            }
            catch (Exception bindEx)
            {
                _log.Error(bindEx, $"[{SourceName}] CRITICAL: Could not bind to port {_config.Port}. Detailed error: {bindEx.Message}");
                // Both objects are disposed and the transport is reset to null, so OnStopAsync and
                // a later start see no half-built state. The method then returns normally with the
                // source Faulted rather than throwing. Callers learn of a bind failure through the
                // connection state, not through an exception.
                udpClient?.Dispose();
                _transport?.Dispose();
                _transport = null;
                await SetConnectionStateAsync(SourceConnectionState.Faulted, "Port conflict: " + bindEx.Message, null, null);
                return;
            }
            
            _client = new BacnetClient(_transport, 1000, 3); // 1s timeout
            
            // The handlers are attached before Start, so requests that arrive right after the
            // client starts already reach them.
            _client.OnWhoIs += Client_OnWhoIs;
            _client.OnReadPropertyRequest += Client_OnReadPropertyRequest;
            _client.OnWritePropertyRequest += Client_OnWritePropertyRequest;
            
            _client.Start();

            _log.Info($"[{SourceName}] BACnet Agent listener started on {_transport.LocalEndPoint}");
            
            // Foreign-device registration happens only when it is enabled and a BBMD address is
            // set.
            if (_config.EnableBbmd && !string.IsNullOrWhiteSpace(_config.BbmdIpAddress))
            {
                _log.Info($"[{SourceName}] Registering as foreign device to BBMD {_config.BbmdIpAddress}:{_config.BbmdPort}");
                // The TTL is cast to short. In an unchecked context a value above 32767 wraps; for
                // example, 40000 becomes -25536.
                _client.RegisterAsForeignDevice(_config.BbmdIpAddress, (short)_config.BbmdTtl, _config.BbmdPort);
            }

            // Idle is reported only after the listener and the optional registration have both
            // succeeded.
            await SetConnectionStateAsync(SourceConnectionState.Idle, "BACnet Agent started on port " + _config.Port);
            _log.Info($"[{SourceName}] BACnet Agent is running.");
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Failed to start BACnet Agent");
            // Failures after binding, such as client start or BBMD registration, are logged and
            // rethrown wrapped. Bind failures, by contrast, only set Faulted.
            throw new Exception("Failed to start BACnet Agent: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Answers a Who-Is only when the device ID lies within the requested range; -1 on either limit
    /// leaves that side open. With DeviceId 1234, a request for 1000 to 2000, or one with no
    /// limits, gets an I-Am, while a request for 2000 to 3000 gets nothing.
    /// </summary>
    private void Client_OnWhoIs(BacnetClient sender, BacnetAddress adr, int lowLimit, int highLimit)
    {
        // Check if in range
        if (lowLimit != -1 && _config.DeviceId < lowLimit) return;
        if (highLimit != -1 && _config.DeviceId > highLimit) return;

        _log.Debug($"[{SourceName}] Responding to WhoIs from {adr}");
        
        // The I-Am goes to the requester's address and announces no segmentation, which matches
        // what SEGMENTATION_SUPPORTED reports in the read handler.
        sender.Iam((uint)_config.DeviceId, BacnetSegmentations.SEGMENTATION_NONE, adr, null);
    }

    /// <summary>
    /// Answers ReadProperty in three stages. First come device properties for the configured or
    /// wildcard device ID, then properties of a configured point matched by object type and
    /// instance, then a NULL value for anything else. Each answered case returns right after
    /// sending, and a device property not listed in the switch drops through to the point lookup
    /// and the fallback.
    /// </summary>
    private void Client_OnReadPropertyRequest(BacnetClient sender, BacnetAddress adr, byte invokeId, BacnetObjectId objId, BacnetPropertyReference property, BacnetMaxSegments maxSegments)
    {
        try
        {
            var propId = (BacnetPropertyIds)property.propertyIdentifier;
            _log.Debug($"[{SourceName}] ReadRequest[ID:{invokeId}] from {adr}: {objId.type}:{objId.instance} -> {propId} (Index: {property.propertyArrayIndex})");
            
            // Device Object (configured device ID or wildcard instance)
            if (objId.type == BacnetObjectTypes.OBJECT_DEVICE && ((int)objId.instance == _config.DeviceId || objId.instance == 4194303)) // 4194303 is often used for 'any device'
            {
                switch (propId)
                {
                    // The list puts the device first, then the points in configured order. With
                    // three points it has 4 entries: index 1 is the device and index 2 is the
                    // first point.
                    case BacnetPropertyIds.PROP_OBJECT_LIST:
                        var list = new List<BacnetObjectId>();
                        list.Add(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, (uint)_config.DeviceId));
                        foreach (var pt in _config.SelectedPoints)
                        {
                            list.Add(new BacnetObjectId((BacnetObjectTypes)pt.ObjectType, pt.Instance));
                        }
                        _log.Info($"[{SourceName}] Serving OBJECT_LIST with {list.Count} elements.");
                        
                        // Array index 0 asks for the element count and uint.MaxValue asks for the
                        // whole array. Any other value is a 1-based element index.
                        if (property.propertyArrayIndex == 0)
                        {
                            // Just the count
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, (uint)list.Count) });
                        }
                        else if (property.propertyArrayIndex == uint.MaxValue)
                        {
                            // Whole list
                            var values = list.Select(id => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, id)).ToArray();
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, values);
                        }
                        else
                        {
                            // Single index
                            int index = (int)property.propertyArrayIndex - 1;
                            // The index is 1-based, so with 4 entries index 4 maps to list[3].
                            // Index 5 falls outside and gets a NULL value rather than a BACnet
                            // error.
                            if (index >= 0 && index < list.Count)
                            {
                                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, list[index]) });
                            }
                            else
                            {
                                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
                            }
                        }
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OBJECT_LIST) sent to {adr}");
                        return;

                    case BacnetPropertyIds.PROP_OBJECT_IDENTIFIER:
                        // Always reports the configured ID, even when the request used the
                        // wildcard instance, so a client can learn the real ID this way.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, (uint)_config.DeviceId)) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OBJECT_IDENTIFIER) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_OBJECT_TYPE:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)BacnetObjectTypes.OBJECT_DEVICE) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OBJECT_TYPE) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_OBJECT_NAME:
                        // A null DeviceName falls back to a fixed default name, and a null
                        // Description below falls back to an empty string.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, _config.DeviceName ?? "Norrelio Agent") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OBJECT_NAME) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_DESCRIPTION:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, _config.Description ?? "") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (DESCRIPTION) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_SYSTEM_STATUS:
                        // System status is the fixed enumerated value 0, whatever the adapter's
                        // state.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 0u) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (SYSTEM_STATUS) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_VENDOR_NAME:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, "Norrelio") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (VENDOR_NAME) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_VENDOR_IDENTIFIER:
                        // The vendor identifier, and the software version, protocol version,
                        // protocol revision and max APDU values below, are fixed constants, not
                        // taken from configuration.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 15u) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (VENDOR_IDENTIFIER) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_MODEL_NAME:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, "Norrelio BACnet Agent") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (MODEL_NAME) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_APPLICATION_SOFTWARE_VERSION:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, "1.0") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (APPLICATION_SOFTWARE_VERSION) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_PROTOCOL_VERSION:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 1u) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (PROTOCOL_VERSION) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_PROTOCOL_REVISION:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 14u) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (PROTOCOL_REVISION) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_MAX_APDU_LENGTH_ACCEPTED:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 1476u) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (MAX_APDU_LENGTH_ACCEPTED) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_SEGMENTATION_SUPPORTED:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)BacnetSegmentations.SEGMENTATION_NONE) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (SEGMENTATION_SUPPORTED) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_LOCAL_DATE:
                        // Date and time come from the host's local clock at the moment of each
                        // request.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_DATE, DateTime.Today) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (LOCAL_DATE) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_LOCAL_TIME:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_TIME, DateTime.Now) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (LOCAL_TIME) sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_SERIAL_NUMBER:
                        // The configuration Id, as text, serves as the serial number. It stays the
                        // same across restarts as long as the definition keeps its Id.
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, _config.Id.ToString()) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (SERIAL_NUMBER) sent to {adr}");
                        return;
                }
            }
            
            // Exposed Points
            var point = _config.SelectedPoints.FirstOrDefault(p => 
                p.ObjectType == (uint)objId.type && 
                p.Instance == objId.instance);

            // The lookup above matches object type and instance. If two configured points share
            // both, the first one in SelectedPoints answers.
            if (point != null)
            {
                switch (propId)
                {
                    case BacnetPropertyIds.PROP_OBJECT_IDENTIFIER:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, objId) });
                        return;

                    case BacnetPropertyIds.PROP_OBJECT_TYPE:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)objId.type) });
                        return;
                    case BacnetPropertyIds.PROP_PRESENT_VALUE:
                        // The stored value is converted by the point's configured DataType, not by
                        // the type it was stored with. A point with nothing stored yet reads as
                        // NULL.
                        if (_store.TryGetValue(point.Id, out var data))
                        {
                            var val = MapSourceValueToBacnetValue(data, point.DataType);
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { val });
                        }
                        else
                        {
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
                        }
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (PRESENT_VALUE) for {point.Name} sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_OBJECT_NAME:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, point.Name) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OBJECT_NAME) for {point.Name} sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_DESCRIPTION:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, point.Description ?? "") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (DESCRIPTION) for {point.Name} sent to {adr}");
                        return;
                    // Out of service is always false and all status flags are clear, whether or
                    // not a value has been stored.
                    case BacnetPropertyIds.PROP_OUT_OF_SERVICE:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN, false) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (OUT_OF_SERVICE) for {point.Name} sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_DEVICE_TYPE:
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, "Norrelio Point") });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (DEVICE_TYPE) for {point.Name} sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_STATUS_FLAGS:
                        var flags = new BacnetBitString();
                        flags.SetBit(0, false); // In alarm
                        flags.SetBit(1, false); // Fault
                        flags.SetBit(2, false); // Overridden
                        flags.SetBit(3, false); // Out of service
                        sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING, flags) });
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (STATUS_FLAGS) for {point.Name} sent to {adr}");
                        return;
                    case BacnetPropertyIds.PROP_PRIORITY_ARRAY:
                        // The priority array is shown as 16 empty slots. Index 0 returns 16, a
                        // whole-array request returns 16 NULLs, and any single index, in range or
                        // not, returns a NULL, because writes never record a priority.
                        if (property.propertyArrayIndex == 0)
                        {
                            // Return 16 (standard size)
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 16u) });
                        }
                        else if (property.propertyArrayIndex == uint.MaxValue)
                        {
                            var values = Enumerable.Range(0, 16).Select(_ => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null)).ToArray();
                            sender.ReadPropertyResponse(adr, invokeId, null, objId, property, values);
                        }
                        else
                        {
                            int index = (int)property.propertyArrayIndex - 1;
                            if (index >= 0 && index < 16)
                            {
                                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
                            }
                            else
                            {
                                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
                            }
                        }
                        _log.Debug($"[{SourceName}] ReadPropertyResponse[ID:{invokeId}] (PRIORITY_ARRAY) for {point.Name} sent to {adr}");
                        return;
                }
            }

            // Fallback for standard object types that weren't explicitly handled or Device object not matching exact ID
            bool isSupported = objId.type == BacnetObjectTypes.OBJECT_DEVICE && ((int)objId.instance == _config.DeviceId || objId.instance == 4194303) || point != null;
            
            // isSupported only chooses the log message. An unknown object and an unknown property
            // on a known object both get a NULL value, not a BACnet error.
            if (!isSupported)
            {
                _log.Debug($"[{SourceName}] Unknown Object requested: {objId.type}:{objId.instance}. Responding with NULL.");
                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
            }
            else
            {
                _log.Debug($"[{SourceName}] Unknown Property requested: {propId} on {objId.type}:{objId.instance}. Responding with NULL.");
                sender.ReadPropertyResponse(adr, invokeId, null, objId, property, new[] { new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null) });
            }
        }
        catch (Exception ex)
        {
            // After an exception no response is sent, so the requester gets no answer to this
            // request.
            _log.Error(ex, $"[{SourceName}] Error in ReadPropertyRequest handler");
        }
    }

    /// <summary>
    /// Accepts only writes to PRESENT_VALUE of a configured point. Other properties get
    /// write-access-denied and unmatched objects get unknown-object. A valid write is converted,
    /// stored and published to the engine before the SimpleAck is sent.
    /// </summary>
    private void Client_OnWritePropertyRequest(BacnetClient sender, BacnetAddress adr, byte invokeId, BacnetObjectId objId, BacnetPropertyValue value, BacnetMaxSegments maxSegments)
    {
        try
        {
            _log.Debug($"[{SourceName}] WriteRequest from {adr}: {objId.type}:{objId.instance} -> {value.property.propertyIdentifier}");
            
            if (value.property.propertyIdentifier != (uint)BacnetPropertyIds.PROP_PRESENT_VALUE)
            {
                sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invokeId, BacnetErrorClasses.ERROR_CLASS_PROPERTY, BacnetErrorCodes.ERROR_CODE_WRITE_ACCESS_DENIED);
                return;
            }

            // Find point
            var point = _config.SelectedPoints.FirstOrDefault(p => 
                p.ObjectType == (uint)objId.type && 
                p.Instance == objId.instance);

            if (point == null)
            {
                sender.ErrorResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invokeId, BacnetErrorClasses.ERROR_CLASS_OBJECT, BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT);
                return;
            }

            // A write that carries no values passes both checks above but stores nothing and sends
            // no reply.
            if (value.value != null && value.value.Count > 0)
            {
                // Only the first value is used, and the write priority is ignored. The value is
                // converted to the point's DataType before it is stored, so a read, which converts
                // by that type, returns what was written.
                var val = value.value[0];
                // Convert rounds to nearest with ties to even: a REAL 21.5 written to an Int32
                // point stores 22, and an unsigned 1 written to a Bool point stores true. Text
                // that cannot be parsed, such as "abc" on a Float point, throws; the catch below
                // logs it and no reply is sent.
                val.Value = point.DataType switch
                {
                    SourceValueType.Float or SourceValueType.Double => Convert.ToDouble(val.Value),
                    SourceValueType.Int32 => Convert.ToInt32(val.Value),
                    SourceValueType.Bool => Convert.ToBoolean(val.Value),
                    _ => Convert.ToString(val.Value)
                };
                // After the switch the payload is a double, int, bool or string, so the mapper
                // yields Double, Int32, Bool or String data. A Float point therefore stores
                // DoubleValue, which is the field the read mapper uses for that type.
                var sourceVal = MapBacnetValueToSourceValue(val);
                _store[point.Id] = sourceVal;
                _log.Debug($"[{SourceName}] Point '{point.Name}' updated by network write: {sourceVal?.ToObject()}");
                
                // Broadcast the change to Norrelio engine
                _ = PublishValuesSnapshotAsync(new SourceValuesSnapshot
                {
                    SourceId = SourceId,
                    FullSnapshot = false,
                    Timestamp = DateTimeOffset.UtcNow,
                    Values = [new SourceItemValue { ItemId = point.Id, Value = sourceVal, Timestamp = DateTimeOffset.UtcNow }]
                });
                
                // The publish task is not awaited, so the acknowledgement does not wait for the
                // engine, and any failure in publishing is not seen here.
                sender.SimpleAckResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, invokeId);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Error in WritePropertyRequest handler");
        }
    }

    /// <summary>
    /// Missing fields fall back to 0, false or "". A point typed Float or Double whose stored value is an
    /// Int32 therefore reads as 0.0, not as the integer. Doubles are narrowed to float for REAL, so
    /// precision beyond about 7 digits is lost.
    /// </summary>
    private BacnetValue MapSourceValueToBacnetValue(SourceValueData data, SourceValueType targetType)
    {
        // The tag is picked from the point's configured type, not from the ValueType recorded in
        // data.
        switch (targetType)
        {
            case SourceValueType.Float:
            case SourceValueType.Double:
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, (float)(data.DoubleValue ?? 0));
            case SourceValueType.Int32:
                // Int32 points go out as SIGNED_INT, so negative values keep their sign.
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT, data.Int32Value ?? 0);
            case SourceValueType.Bool:
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN, data.BoolValue ?? false);
            default:
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, data.StringValue ?? "");
        }
    }

    /// <summary>
    /// Maps by the runtime type of the payload. Float and double both become Double, int becomes
    /// Int32 and bool becomes Bool. Anything else, including unsigned and null payloads, becomes
    /// String holding its text, or "" for null; for example, an unsigned 5 stores "5". The method
    /// always returns a new object, never null.
    /// </summary>
    private SourceValueData? MapBacnetValueToSourceValue(BacnetValue bVal)
    {
        var result = new SourceValueData();
        if (bVal.Value is float f)
        {
            result.ValueType = SourceValueType.Double;
            // A float widens to double exactly, so 0.1f is stored as about 0.100000001490116, not
            // as 0.1.
            result.DoubleValue = f;
        }
        else if (bVal.Value is double d)
        {
            result.ValueType = SourceValueType.Double;
            result.DoubleValue = d;
        }
        else if (bVal.Value is int i)
        {
            result.ValueType = SourceValueType.Int32;
            result.Int32Value = i;
        }
        else if (bVal.Value is bool b)
        {
            result.ValueType = SourceValueType.Bool;
            result.BoolValue = b;
        }
        else
        {
            result.ValueType = SourceValueType.String;
            result.StringValue = bVal.Value?.ToString() ?? "";
        }
        return result;
    }

    /// <summary>
    /// Disposes the client before its transport and sets both to null. Stop can therefore run
    /// twice, and a later OnStartAsync builds fresh objects. The store is kept.
    /// </summary>
    protected override Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping BACnet Agent.");
        if (_client != null)
        {
            _client.Dispose();
            _client = null;
        }
        if (_transport != null)
        {
            _transport.Dispose();
            _transport = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The catalog is built from the configuration alone, so forceRefresh changes nothing and every
    /// configured point appears whether or not it has a value. Path encodes type and instance; for
    /// example, ObjectType 2 with Instance 5 gives "Type2/Inst5".
    /// </summary>
    protected override Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        _log.Debug($"[{SourceName}] Browsing catalog ({_config.SelectedPoints.Count} points).");
        var items = _config.SelectedPoints.Select(pt => new SourceItemDescriptor
        {
            Id = pt.Id,
            DisplayName = pt.Name,
            Path = $"Type{pt.ObjectType}/Inst{pt.Instance}",
            Category = "Exposed Objects",
            Kind = SourceItemKind.DataPoint,
            Access = SourceItemAccess.ReadWrite,
            ValueType = pt.DataType,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true
        }).ToList();

        return Task.FromResult<SourceCatalogSnapshot?>(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items
        });
    }

    /// <summary>
    /// With itemIds null the snapshot is marked full and covers every key in the store; with a
    /// list, only those Ids are looked up. Ids with no stored value are left out, so a full
    /// snapshot holds only points that have been written from either side.
    /// </summary>
    protected override Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var result = new SourceValuesSnapshot
        {
            SourceId = SourceId,
            FullSnapshot = itemIds == null,
            Timestamp = DateTimeOffset.UtcNow
        };

        var targetIds = itemIds ?? _store.Keys.ToList();
        foreach (var id in targetIds)
        {
            if (_store.TryGetValue(id, out var val))
            {
                // Timestamps are the time of the refresh, not the time the value was stored.
                result.Values.Add(new SourceItemValue
                {
                    ItemId = id,
                    Value = val,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }

        return Task.FromResult<SourceValuesSnapshot?>(result);
    }

    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        // Reads look only in the store, so a configured point that has not been written yet also
        // returns "Point not found."
        if (_store.TryGetValue(request.ItemId, out var val))
        {
            return Task.FromResult(new SourceReadResult
            {
                Success = true,
                ItemValue = new SourceItemValue
                {
                    ItemId = request.ItemId,
                    Value = val
                }
            });
        }

        return Task.FromResult(new SourceReadResult { Success = false, Error = "Point not found." });
    }

    protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
         // The value is stored as given under the request's ItemId, without checking it against
         // the configured points and without converting it. Later BACnet reads of that point map
         // it by the point's DataType. The publish is not awaited, and the result is always
         // Success.
         _store[request.ItemId] = request.Value;
         _ = PublishValuesSnapshotAsync(new SourceValuesSnapshot { SourceId = SourceId, FullSnapshot = false, Timestamp = DateTimeOffset.UtcNow, Values = [new SourceItemValue { ItemId = request.ItemId, Value = request.Value, Timestamp = DateTimeOffset.UtcNow }] }); 
         return Task.FromResult(new SourceWriteResult { Success = true });
    }

    /// <summary>
    /// Tests by building and starting a throwaway transport and client on the configured port, then
    /// disposing both at the end of the try. Success means only that no exception was thrown.
    /// Unlike OnStartAsync, port 0 is passed as is and no socket is swapped in.
    /// </summary>
    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        bool success = false;
        string? error = null;
        try 
        {
            using var tempTransport = new BacnetIpUdpProtocolTransport(_config.Port, false, false, 1472, _config.HostOrUrl == "0.0.0.0" ? "" : _config.HostOrUrl);
            using var tempClient = new BacnetClient(tempTransport, 1000, 3);
            tempClient.Start();
            success = true;
        }
        catch (Exception ex) { error = ex.Message; }

        return Task.FromResult(new SourceTestResult { Success = success, Error = error });
    }
}
