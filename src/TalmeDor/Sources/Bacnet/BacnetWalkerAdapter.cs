/*
 * Connects to a BACnet/IP network over UDP, finds devices through WhoIs and IAm messages, builds a
 * browsable catalog of their objects, and polls the Present_Value of the configured points.
 * OnStartAsync creates the transport and client, hooks an IAm handler that fills the
 * discovered-device map, sends a broadcast WhoIs and starts a background loop that refreshes every
 * configured point at a fixed interval. Browsing merges the configured points with objects read
 * from each discovered device's object list. Reads and writes reach a point through its text
 * endpoint, which CreateIpAddress turns into a six-byte BACnet/IP address. OnStopAsync tears
 * things down in reverse: loop first, then client, then transport.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.BACnet;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using ElviZo.Logging;

namespace TalmeDor.Sources.Bacnet
{
  /// <summary>
  /// One instance owns at most one client and one transport at a time; both are null before a start
  /// and after a stop.
  /// </summary>
  public class BacnetWalkerAdapter : SourceAdapterBase
  {
    /// <summary>
    /// Decoded once in the constructor; later changes to the source definition are not seen by this
    /// instance.
    /// </summary>
    private readonly BacnetWalkerEditorModel _config;
    private BacnetClient? _client;
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    private readonly IAviLogger _log;
    private BacnetIpUdpProtocolTransport? _transport;
    /// <summary>
    /// Maps a device id to the address its last IAm came from, so a repeated IAm overwrites the
    /// older entry. The IAm callback writes it and browsing reads it, possibly from different
    /// threads, which is why a concurrent dictionary is used.
    /// </summary>
    private readonly ConcurrentDictionary<uint, BacnetAddress> _discoveredDevices = new ConcurrentDictionary<uint, BacnetAddress>();

    public BacnetWalkerAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
          CanBrowseCatalog = true,
          CanReadValues = true,
          CanWriteValues = false,
          CanExecuteCommands = false
        })
    {
      // Falls back to a no-op logger so that the many log calls below never need a null check.
      _log = log?.ForRegion("BACnetWalker") ?? NullAviLogger.Instance;
      _config = BacnetWalkerSettingsCodec.ToEditorModel(definition);
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
      try
      {
        var pid = Process.GetCurrentProcess().Id;
        _log.Info($"[{SourceName}] Starting BACnet Walker (ID: {_config.DeviceId}, PID: {pid}) for {_config.HostOrUrl}:{_config.Port} with {_config.SelectedPoints.Count} points.");

        _log.Info($"[{SourceName}] Initializing transport on port {_config.Port}...");
        var transport = _config.HostOrUrl == "0.0.0.0" || string.IsNullOrWhiteSpace(_config.HostOrUrl)
            ? new BacnetIpUdpProtocolTransport(_config.Port, false, false, 1472, "")
            : new BacnetIpUdpProtocolTransport(_config.Port, false, false, 1472, _config.HostOrUrl);
        _transport = transport;

        // Each confirmed request waits 1000 ms for a reply and is retried 3 times before the
        // Read/Write calls below report failure.
        _client = new BacnetClient(transport, 1000, 3);

        // The handler is attached before Start so that replies to the WhoIs sent further down are
        // not missed.
        _client.OnIam += (BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId) =>
        {
          // Our own device id is never stored, so a walker that hears its own announcement does
          // not list itself as a device.
          if (deviceId == _config.DeviceId)
          {
            _log.Trace($"[{SourceName}] Ignoring IAm from self (DeviceId {deviceId})");
            return;
          }

          // Filter out IAm messages sent from our own address and port
          if (adr.type == BacnetAddressTypes.IP && adr.adr != null && adr.adr.Length >= 6)
          {
            // Bytes 0 to 3 of a BACnet/IP address hold the IP and bytes 4 and 5 the UDP port in
            // big-endian order, for example bytes 0xBA 0xC0 give port 47808. An IAm arriving from
            // our own local address and port is our own broadcast echoed back, so it is dropped to
            // keep this walker out of the device list; other devices may use the same port.
            ushort senderPort = (ushort)((adr.adr[4] << 8) | adr.adr[5]);
            // Read on every IAm rather than cached, since the endpoint is only known once the
            // transport is bound.
            var localEp = transport.LocalEndPoint;
            if (senderPort == localEp.Port && new IPAddress(adr.adr[..4]).Equals(localEp.Address))
            {
              _log.Trace($"[{SourceName}] Ignoring IAm from self port ({senderPort})");
              return;
            }
          }

          // Indexer assignment rather than TryAdd, so a device that changes address keeps only the
          // newest one.
          _discoveredDevices[deviceId] = adr;
          _log.Info($"[{SourceName}] IAm Received! Device {deviceId} at {adr}");
        };

        _client.Start();
        _log.Info($"[{SourceName}] BACnet Walker listener started on {transport.LocalEndPoint}");

        // Foreign-device registration only happens when it is enabled and an address is given; the
        // TTL is narrowed to short, so values above 32767 wrap.
        if (_config.EnableBbmd && !string.IsNullOrWhiteSpace(_config.BbmdIpAddress))
        {
          _log.Info($"[{SourceName}] Registering as foreign device to BBMD {_config.BbmdIpAddress}:{_config.BbmdPort}");
          _client.RegisterAsForeignDevice(_config.BbmdIpAddress, (short)_config.BbmdTtl, _config.BbmdPort);
        }

        // The state becomes Connected once the listener is running, before any device has
        // answered.
        await SetConnectionStateAsync(SourceConnectionState.Connected, "BACnet Walker started on port " + _config.Port);

        // Run an initial discovery
        _log.Info($"[{SourceName}] Performing initial network discovery...");
        var broadcastAdr = CreateIpAddress("255.255.255.255", (ushort)_config.RemotePort);
        _client.WhoIs(-1, -1, broadcastAdr);

        // Linked to the caller's token so that either that token or OnStopAsync ends the loop.
        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // CancellationToken.None lets the task always start; the loop itself watches
        // _pollCts.Token and stops on it.
        _pollTask = Task.Run(() => RunSupervisorLoopAsync(_pollCts.Token), CancellationToken.None);
      }
      catch (Exception ex)
      {
        _log.Error(ex, $"[{SourceName}] Failed to start BACnet Walker");
        // Only the transport is released here; the state goes to Faulted with the exception text
        // so callers see why start failed.
        _transport?.Dispose();
        _transport = null;
        await SetConnectionStateAsync(SourceConnectionState.Faulted, ex.Message);
      }
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
      _log.Info($"[{SourceName}] Stopping BACnet Walker.");

      // The loop is awaited before the client is disposed so no poll cycle can still be using the
      // client once it is gone. Exceptions from the loop are swallowed because a stop should not
      // fail on them.
      if (_pollCts != null)
      {
        _pollCts.Cancel();
        if (_pollTask != null)
        {
          try { await _pollTask.ConfigureAwait(false); } catch { }
        }
        _pollCts.Dispose();
        _pollCts = null;
        _pollTask = null;
      }

      // Calling stop on an adapter that never started, or stopping twice, finds every field null
      // and does nothing.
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
    }

    /// <summary>
    /// Returns configured points always; only when forceRefresh is true and a client exists does it
    /// also scan the network, which takes at least the 2.5-second listen window plus one round of
    /// requests per device.
    /// </summary>
    protected override async Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
      _log.Info($"[{SourceName}] Browsing catalog.");

      // Configured points are added first, so they win the path check in the merge loop below.
      var items = new List<SourceItemDescriptor>();

      // 1. Add our configured/manually added points
      foreach (var pt in _config.SelectedPoints)
      {
        items.Add(new SourceItemDescriptor
        {
          Id = pt.Id,
          DisplayName = pt.Name,
          Path = $"{pt.DeviceEndpoint}/{(BacnetObjectTypes)pt.ObjectType}:{pt.Instance}",
          Category = $"Device {_config.DeviceId}",
          Kind = SourceItemKind.DataPoint,
          Access = pt.Access,
          ValueType = pt.DataType,
          IsBrowsable = true,
          IsCached = true,
          SupportsMonitoring = true
        });
      }

      // 2. Discover other devices and their objects
      if (forceRefresh && _client != null)
      {
        _log.Info($"[{SourceName}] Performing network discovery (WhoIs)...");
        // Cleared first so devices that no longer answer drop out of the catalog.
        _discoveredDevices.Clear();

        var broadcastAdr = CreateIpAddress("255.255.255.255", (ushort)_config.RemotePort);
        _client.WhoIs(-1, -1, broadcastAdr);

        // Wait for some IAm responses
        await Task.Delay(2500, ct);

        _log.Info($"[{SourceName}] Discovery phase complete. Found {_discoveredDevices.Count} devices. Starting object browsing...");

        foreach (var kv in _discoveredDevices)
        {
          // Cancellation between devices stops the scan but still returns what was collected so
          // far.
          if (ct.IsCancellationRequested) break;

          var deviceItems = DiscoverDeviceObjects(kv.Value, kv.Key);
          // Merge newly discovered items, skipping those whose path already exists
          foreach (var newItem in deviceItems)
          {
            // A linear scan per new item, so the merge costs roughly items times new items
            // comparisons.
            if (!items.Any(existing => existing.Path == newItem.Path))
            {
              items.Add(newItem);
            }
          }
        }
      }

      _log.Info($"[{SourceName}] Browsing complete. Total items in catalog: {items.Count}");

      // Catalog entries are deduplicated by their whole path, endpoint included, so the same object
      // type and instance at two endpoints stays two entries. A configured point (IsCached true)
      // wins over a discovered one; otherwise the first in the group is kept.
      var uniqueItems = items.GroupBy(i => i.Path)
                             .Select(g => g.FirstOrDefault(x => x.IsCached) ?? g.First())
                             .ToList();

      return new SourceCatalogSnapshot
      {
        SourceId = SourceId,
        RefreshedAt = DateTimeOffset.UtcNow,
        Items = uniqueItems
      };
    }

    /// <summary>
    /// Interval is at least one second: a PollIntervalMs of 250 becomes 1000, while 5000 stays
    /// 5000.
    /// </summary>
    private async Task RunSupervisorLoopAsync(CancellationToken ct)
    {
      int interval = Math.Max(1000, _config.PollIntervalMs);
      _log.Info($"[{SourceName}] Supervisor loop started with interval {interval}ms.");

      while (!ct.IsCancellationRequested)
      {
        try
        {
          // Passing null asks for all configured points rather than a subset.
          await RefreshValuesAsync(null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch (Exception ex)
        {
          // Any error other than cancellation is logged and the loop carries on to the next
          // interval, so a single bad cycle never stops polling.
          _log.Error("[" + SourceName + "] Error in supervisor loop: " + ex.Message);
        }

        try
        {
          await Task.Delay(interval, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
      _log.Info($"[{SourceName}] Supervisor loop stopped.");
    }

    private BacnetAddress CreateIpAddress(string ip, ushort port)
    {
      var ipBytes = IPAddress.Parse(ip).GetAddressBytes();
      var mac = new byte[6];
      Array.Copy(ipBytes, mac, 4);
      mac[4] = (byte)(port >> 8);
      mac[5] = (byte)(port & 0xFF);
      return new BacnetAddress(BacnetAddressTypes.IP, 0, mac);
    }

    /// <summary>
    /// Tries three ways to read a device's Object_List: one bulk read of the whole array, the same
    /// bulk read sent to the configured remote port, and finally a read of the count at index 0
    /// followed by one read per index. Every failure is logged and the method returns whatever
    /// items it built, possibly none.
    /// </summary>
    private List<SourceItemDescriptor> DiscoverDeviceObjects(BacnetAddress adr, uint deviceId)
    {
      var items = new List<SourceItemDescriptor>();
      string deviceName = $"Device {deviceId}";

      // Read device name and object list
      try
      {
        if (_client!.ReadPropertyRequest(adr, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId),
            BacnetPropertyIds.PROP_OBJECT_NAME, out var nameValues))
        {
          // The device's own name replaces the "Device N" default only when a non-null value comes
          // back.
          if (nameValues != null && nameValues.Count > 0) deviceName = nameValues[0].Value?.ToString() ?? deviceName;
        }
      }
      catch (Exception ex) { _log.Debug($"[{SourceName}] Failed to read device name for device {deviceId}: {ex.Message}"); }

      _log.Info($"[{SourceName}] Reading object list from {deviceName} at {adr}...");

      // Try to read the full object list in one request first (BACnet array read: arrayIndex = uint.MaxValue)
      IList<BacnetValue>? objList = null;
      bool success = false;
      try
      {
        // The last argument is the array index; uint.MaxValue asks for the whole array in one
        // reply.
        success = _client!.ReadPropertyRequest(adr,
            new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId),
            BacnetPropertyIds.PROP_OBJECT_LIST, out objList, 0, uint.MaxValue);
      }
      catch (Exception ex) { _log.Debug($"[{SourceName}] Bulk read of OBJECT_LIST threw exception: {ex.Message}"); }

      // Fallback for IP devices: if the bulk read failed, retry with the user-configured remote port
      if (!success && adr.type == BacnetAddressTypes.IP)
      {
        try
        {
          // Keeps the text before the first colon of the address as the IP and swaps in the
          // configured remote port.
          string ipStr = adr.ToString().Split(':')[0];
          var remoteAdr = CreateIpAddress(ipStr, (ushort)_config.RemotePort);
          _log.Debug($"[{SourceName}] Bulk read failed for {adr}. Retrying with configured RemotePort {_config.RemotePort} at {remoteAdr}...");
          success = _client!.ReadPropertyRequest(remoteAdr,
              new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId),
              BacnetPropertyIds.PROP_OBJECT_LIST, out objList, 0, uint.MaxValue);
          // On success the address is replaced, so the later reads and the catalog paths use the
          // configured port.
          if (success) adr = remoteAdr;
        }
        catch (Exception ex) { _log.Debug($"[{SourceName}] Bulk read retry with configured port threw exception: {ex.Message}"); }
      }

      // If bulk read fails or returns nothing, try reading count and then one by one
      if (!success || objList == null)
      {
        _log.Debug($"[{SourceName}] Bulk read of OBJECT_LIST failed for device {deviceId}. Attempting indexed read of count...");
        uint objCount = 0;
        bool countOk = false;
        try
        {
          if (_client!.ReadPropertyRequest(adr,
              new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId),
              BacnetPropertyIds.PROP_OBJECT_LIST, out var cv, 0, 0))
          {
            if (cv != null && cv.Count > 0)
            {
              objCount = Convert.ToUInt32(cv[0].Value);
              countOk = true;
            }
          }
        }
        catch (Exception ex) { _log.Debug($"[{SourceName}] Failed to read object list count: {ex.Message}"); }

        if (countOk && objCount > 0)
        {
          _log.Info($"[{SourceName}] Device {deviceId} has {objCount} objects. Fetching individually...");
          objList = new List<BacnetValue>();
          // Elements are numbered from 1, so indices 1 to objCount cover the list; an index that
          // fails is skipped, not retried.
          for (uint i = 1; i <= objCount; i++)
          {
            try
            {
              if (_client!.ReadPropertyRequest(adr,
                  new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId),
                  BacnetPropertyIds.PROP_OBJECT_LIST, out var ov, 0, i))
              {
                if (ov != null && ov.Count > 0) objList.Add(ov[0]);
              }
            }
            catch (Exception ex) { _log.Debug($"[{SourceName}] Failed to read object list index {i} on device {deviceId}: {ex.Message}"); }
          }
          // The fallback counts as a success when at least one element came back, even if some
          // indices failed.
          success = objList.Count > 0;
        }
      }

      if (success && objList != null)
      {
        foreach (var val in objList)
        {
          if (val.Value is BacnetObjectId sub)
          {
            // The device object itself is left out; only its child objects become catalog items.
            if (sub.type == BacnetObjectTypes.OBJECT_DEVICE) continue;
            items.Add(new SourceItemDescriptor
            {
              Id = $"dev{deviceId}_{sub.type}_{sub.instance}",
              DisplayName = $"{sub.type}:{sub.instance}",
              Path = $"{adr}/{sub.type}:{sub.instance}",
              Category = $"{deviceName} ({adr})",
              Kind = SourceItemKind.DataPoint,
              Access = SourceItemAccess.Read,
              ValueType = SourceValueType.Float,
              IsBrowsable = true,
              IsCached = false,
              SupportsMonitoring = true
            });
          }
        }
      }
      else
      {
        _log.Warn($"[{SourceName}] All methods to read object list failed for device {deviceId}. Check if the device is responsive.");
      }

      return items;
    }

    protected override async Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
      var snapshot = new SourceValuesSnapshot
      {
        SourceId = SourceId,
        FullSnapshot = itemIds == null,
        Timestamp = DateTimeOffset.UtcNow
      };

      // A null id list means a full snapshot of every configured point; ids that match no
      // configured point are ignored.
      var targets = itemIds != null
          ? _config.SelectedPoints.Where(p => itemIds.Contains(p.Id)).ToList()
          : _config.SelectedPoints;

      if (targets.Count > 0)
      {
        _log.Debug($"[{SourceName}] Starting poll cycle for {targets.Count} points...");
      }

      foreach (var pt in targets)
      {
        // Points are read one after another; cancellation stops the loop and returns the values
        // gathered so far.
        if (ct.IsCancellationRequested) break;

        var val = await ReadPointValueAsync(pt);
        // Points whose read failed are left out of the snapshot rather than added with an empty
        // value.
        if (val != null)
        {
          snapshot.Values.Add(new SourceItemValue
          {
            ItemId = pt.Id,
            Value = val,
            Timestamp = DateTimeOffset.UtcNow
          });
        }
      }

      return snapshot;
    }

    private async Task<SourceValueData?> ReadPointValueAsync(BacnetPointDto pt)
    {
      try
      {
        // A point without an endpoint yields null without touching the network.
        if (string.IsNullOrWhiteSpace(pt.DeviceEndpoint)) return null;

        var parts = pt.DeviceEndpoint.Split(':');
        string ip = parts[0];
        ushort port = parts.Length > 1 ? ushort.Parse(parts[1]) : (ushort)47808;
        var adr = CreateIpAddress(ip, port);

        var objId = new BacnetObjectId((BacnetObjectTypes)pt.ObjectType, pt.Instance);

        _log.Debug($"[{SourceName}] Polling {objId.type}:{objId.instance} at {adr}...");
        // Only the first value of Present_Value is used.
        if (_client!.ReadPropertyRequest(adr, objId, BacnetPropertyIds.PROP_PRESENT_VALUE, out var values))
        {
          if (values != null && values.Count > 0)
          {
            var result = MapBacnetValueToSourceValue(values[0]);
            _log.Info($"[{SourceName}] Poll Success: {objId.type}:{objId.instance} from {adr} = {result?.ToObject()}");
            return result;
          }
        }
        _log.Warn($"[{SourceName}] Poll Failed: Device at {adr} did not return values for {objId.type}:{objId.instance}");
      }
      catch (Exception ex)
      {
        _log.Error($"[{SourceName}] Poll Error: Failed to read point {pt.Name} at {pt.DeviceEndpoint}: {ex.Message}");
      }
      // Every failure path, thrown or not, reaches this null so callers just check for a value.
      return null;
    }

    /// <summary>
    /// float and double both map to Float, int to Int32 and bool to Bool; any other boxed type, a
    /// uint included, is turned into text, and a null value becomes an empty string.
    /// </summary>
    private SourceValueData MapBacnetValueToSourceValue(BacnetValue bVal)
    {
      var data = new SourceValueData();
      if (bVal.Value is float f)
      {
        data.ValueType = SourceValueType.Float;
        data.DoubleValue = f;
      }
      else if (bVal.Value is double d)
      {
        data.ValueType = SourceValueType.Float;
        data.DoubleValue = d;
      }
      else if (bVal.Value is int i)
      {
        data.ValueType = SourceValueType.Int32;
        data.Int32Value = i;
      }
      else if (bVal.Value is bool b)
      {
        data.ValueType = SourceValueType.Bool;
        data.BoolValue = b;
      }
      else
      {
        data.ValueType = SourceValueType.String;
        data.StringValue = bVal.Value?.ToString() ?? "";
      }
      return data;
    }

    /// <summary>
    /// Only configured points can be read; the read runs on the calling thread and blocks until the
    /// BACnet request finishes.
    /// </summary>
    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
      var pt = _config.SelectedPoints.FirstOrDefault(p => p.Id == request.ItemId);
      if (pt == null) return Task.FromResult(new SourceReadResult { Success = false, Error = "Point not found." });

      var val = ReadPointValueAsync(pt).GetAwaiter().GetResult();
      if (val != null) return Task.FromResult(new SourceReadResult { Success = true, ItemValue = new SourceItemValue { ItemId = request.ItemId, Value = val } });
      return Task.FromResult(new SourceReadResult { Success = false, Error = "Read failed." });
    }

    /// <summary>
    /// Writes Present_Value of a configured point through the same endpoint parsing as reads; every
    /// exception is turned into a failed result carrying its message.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
      try
      {
        var pt = _config.SelectedPoints.FirstOrDefault(p => p.Id == request.ItemId);
        if (pt == null) return new SourceWriteResult { Success = false, Error = "Point not found in monitored list." };
        if (string.IsNullOrWhiteSpace(pt.DeviceEndpoint)) return new SourceWriteResult { Success = false, Error = "Device endpoint unknown for this point." };

        var parts = pt.DeviceEndpoint.Split(':');
        string ip = parts[0];
        ushort port = parts.Length > 1 ? ushort.Parse(parts[1]) : (ushort)47808;
        var adr = CreateIpAddress(ip, port);
        var objId = new BacnetObjectId((BacnetObjectTypes)pt.ObjectType, pt.Instance);

        var bVal = MapSourceValueToBacnetValue(request.Value);

        if (_client!.WritePropertyRequest(adr, objId, BacnetPropertyIds.PROP_PRESENT_VALUE, new[] { bVal }))
        {
          return new SourceWriteResult { Success = true };
        }
        return new SourceWriteResult { Success = false, Error = "BACnet WritePropertyRequest failed." };
      }
      catch (Exception ex)
      {
        return new SourceWriteResult { Success = false, Error = ex.Message };
      }
    }

    /// <summary>
    /// Float and Double are both sent as a BACnet REAL, so a double loses precision when narrowed
    /// to float. A null DoubleValue throws, which OnWriteAsync reports as an error; every other
    /// type is sent as a character string, with null becoming "".
    /// </summary>
    private BacnetValue MapSourceValueToBacnetValue(SourceValueData data)
    {
      if (data.ValueType == SourceValueType.Float || data.ValueType == SourceValueType.Double)
        return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, (float)data.DoubleValue!.Value);
      if (data.ValueType == SourceValueType.Int32)
        return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT, data.Int32Value);
      if (data.ValueType == SourceValueType.Bool)
        return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN, data.BoolValue);

      return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, data.StringValue ?? "");
    }

    /// <summary>
    /// Binds a fresh transport on the configured port, sends a WhoIs and waits one second. Success
    /// means only that binding and sending did not throw, because no replies are examined. Both
    /// objects are disposed when the method leaves.
    /// </summary>
    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
      // Simple test to see if port is bindable/available
      bool success = false;
      string? error = null;
      try
      {
        using var transport = new BacnetIpUdpProtocolTransport(_config.Port,
            false, false, 1472, (_config.HostOrUrl == "0.0.0.0" ? "" : _config.HostOrUrl));
        using var client = new BacnetClient(transport, 1000, 3);
        client.Start();
        // Send a whois to verify network path
        client.WhoIs();
        // Blocks the calling thread for the full second while the WhoIs goes out.
        Thread.Sleep(1000);
        success = true;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return Task.FromResult(new SourceTestResult { Success = success, Error = error });
    }
  }
}
