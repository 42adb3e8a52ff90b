// Stand-in for the BACnet/IP package, which is not served here: a BACnet/IP client and server
// for Who-Is, I-Am, ReadProperty and WriteProperty, framed as ASHRAE 135 Annex J (BVLC),
// clause 6 (NPDU) and clause 20 (APDU) say. Segmentation is not supported.
using System.Collections.Concurrent;
using System.Net;

namespace System.IO.BACnet;

public class BacnetClient : IDisposable
{
    // The largest APDU BACnet/IP carries unsegmented, and its code in a confirmed request.
    private const int MaxApdu = 1476;
    private const byte MaxApduCode = 0x05;

    private readonly BacnetIpUdpProtocolTransport _transport;
    private readonly int _timeoutMs;
    private readonly int _retries;
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]?>> _pending = new();
    private int _lastInvokeId;
    private bool _started;

    public delegate void WhoIsHandler(BacnetClient sender, BacnetAddress adr, int lowLimit, int highLimit);
    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxAPDU, BacnetSegmentations segmentation, ushort vendorId);
    public delegate void ReadPropertyRequestHandler(BacnetClient sender, BacnetAddress adr, byte invokeId, BacnetObjectId objectId, BacnetPropertyReference property, BacnetMaxSegments maxSegments);
    public delegate void WritePropertyRequestHandler(BacnetClient sender, BacnetAddress adr, byte invokeId, BacnetObjectId objectId, BacnetPropertyValue value, BacnetMaxSegments maxSegments);

    public event WhoIsHandler? OnWhoIs;
    public event IamHandler? OnIam;
    public event ReadPropertyRequestHandler? OnReadPropertyRequest;
    public event WritePropertyRequestHandler? OnWritePropertyRequest;

    /// <summary>
    /// A confirmed request waits timeoutMs for its answer and is sent at most retries times.
    /// </summary>
    public BacnetClient(BacnetIpUdpProtocolTransport transport, int timeoutMs, int retries)
    {
        _transport = transport;
        _timeoutMs = timeoutMs;
        _retries = retries;
    }

    public void Start()
    {
        if (!_started) _transport.MessageReceived += OnMessage;
        _started = true;
        _transport.Start();
    }

    public void Dispose()
    {
        _transport.MessageReceived -= OnMessage;
        _transport.Dispose();
        foreach (var pending in _pending.Values) pending.TrySetResult(null);
    }

    /// <summary>Sends Who-Is; without a receiver it is broadcast to 255.255.255.255:47808.</summary>
    public void WhoIs(int lowLimit = -1, int highLimit = -1, BacnetAddress? receiver = null)
    {
        var apdu = new TagWriter(0x10, 0x08);
        if (lowLimit >= 0 && highLimit >= 0)
        {
            apdu.ContextUnsigned(0, (uint)lowLimit);
            apdu.ContextUnsigned(1, (uint)highLimit);
        }
        SendUnconfirmed(receiver, apdu);
    }

    public void Iam(uint deviceId, BacnetSegmentations segmentation, BacnetAddress? receiver = null, ushort? vendorId = null)
    {
        var apdu = new TagWriter(0x10, 0x00);
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceId)));
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, (uint)MaxApdu));
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)segmentation));
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, (uint)(vendorId ?? 0)));
        SendUnconfirmed(receiver, apdu);
    }

    /// <summary>
    /// Sends the BVLC Register-Foreign-Device message to a BBMD.
    /// </summary>
    public void RegisterAsForeignDevice(string ip, short ttl, int port)
    {
        try
        {
            _transport.Send([0x81, 0x05, 0x00, 0x06, (byte)(ttl >> 8), (byte)ttl], new IPEndPoint(IPAddress.Parse(ip), port));
        }
        catch (Exception)
        {
            // Like every unconfirmed send, a registration that can't go out is dropped.
        }
    }

    /// <summary>
    /// Reads a property; false on an error, reject or abort, or when no answer came in time.
    /// </summary>
    public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, out IList<BacnetValue> valueList, byte invokeId = 0, uint arrayIndex = uint.MaxValue)
    {
        valueList = new List<BacnetValue>();
        var request = new TagWriter();
        WritePropertyReference(request, objectId, (uint)propertyId, arrayIndex);
        var ack = SendConfirmed(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY, request, invokeId);
        if (ack == null) return false;
        try
        {
            var reader = new TagReader(ack, 0);
            ReadPropertyReference(reader);
            reader.Opening(3);
            valueList = reader.ValuesUntilClosing(3);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList)
    {
        var request = new TagWriter();
        WritePropertyReference(request, objectId, (uint)propertyId, uint.MaxValue);
        request.Opening(3);
        foreach (var value in valueList) request.Application(value);
        request.Closing(3);
        return SendConfirmed(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY, request, 0) != null;
    }

    /// <summary>
    /// Answers a ReadProperty request; an answer too large for one APDU is aborted instead, since
    /// segmentation is not supported.
    /// </summary>
    public void ReadPropertyResponse(BacnetAddress adr, byte invokeId, object? segmentation, BacnetObjectId objectId, BacnetPropertyReference property, IEnumerable<BacnetValue> valueList)
    {
        var apdu = new TagWriter(0x30, invokeId, (byte)BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY);
        WritePropertyReference(apdu, objectId, property.propertyIdentifier, property.propertyArrayIndex);
        apdu.Opening(3);
        foreach (var value in valueList) apdu.Application(value);
        apdu.Closing(3);
        // Abort from the server (0x71), reason 4: segmentation-not-supported.
        SendUnconfirmed(adr, apdu.Length > MaxApdu ? new TagWriter(0x71, invokeId, 4) : apdu);
    }

    public void SimpleAckResponse(BacnetAddress adr, BacnetConfirmedServices service, byte invokeId) =>
        SendUnconfirmed(adr, new TagWriter(0x20, invokeId, (byte)service));

    public void ErrorResponse(BacnetAddress adr, BacnetConfirmedServices service, byte invokeId, BacnetErrorClasses errorClass, BacnetErrorCodes errorCode)
    {
        var apdu = new TagWriter(0x50, invokeId, (byte)service);
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)errorClass));
        apdu.Application(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)errorCode));
        SendUnconfirmed(adr, apdu);
    }

    private static void WritePropertyReference(TagWriter writer, BacnetObjectId objectId, uint propertyId, uint arrayIndex)
    {
        writer.ContextObjectId(0, objectId);
        writer.ContextUnsigned(1, propertyId);
        if (arrayIndex != uint.MaxValue) writer.ContextUnsigned(2, arrayIndex);
    }

    private static (BacnetObjectId ObjectId, BacnetPropertyReference Property) ReadPropertyReference(TagReader reader)
    {
        var objectId = reader.ContextObjectId(0);
        var propertyId = reader.ContextUnsigned(1);
        var arrayIndex = reader.NextIsContext(2) ? reader.ContextUnsigned(2) : uint.MaxValue;
        return (objectId, new BacnetPropertyReference(propertyId, arrayIndex));
    }

    /// <summary>
    /// Sends a confirmed request and waits for its answer: the service data of a Complex-ACK, an
    /// empty array for a Simple-ACK, null for an error, reject, abort, timeout or failed send.
    /// </summary>
    private byte[]? SendConfirmed(BacnetAddress adr, BacnetConfirmedServices service, TagWriter request, byte invokeId)
    {
        if (invokeId == 0) invokeId = (byte)Interlocked.Increment(ref _lastInvokeId);
        var apdu = new TagWriter([0x00, MaxApduCode, invokeId, (byte)service, .. request.ToArray()]);
        for (int attempt = 0; attempt < Math.Max(1, _retries); attempt++)
        {
            var answer = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[invokeId] = answer;
            try
            {
                Send(adr, apdu, true);
                if (answer.Task.Wait(_timeoutMs)) return answer.Task.Result;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                _pending.TryRemove(KeyValuePair.Create(invokeId, answer));
            }
        }
        return null;
    }

    private void SendUnconfirmed(BacnetAddress? receiver, TagWriter apdu)
    {
        try
        {
            Send(receiver, apdu, false);
        }
        catch (Exception)
        {
            // A message that needs no answer, or is one, is dropped when it can't be sent.
        }
    }

    private void Send(BacnetAddress? receiver, TagWriter apdu, bool expectingReply)
    {
        var endPoint = receiver?.ToEndPoint() ?? new IPEndPoint(IPAddress.Broadcast, 47808);
        byte function = endPoint.Address.Equals(IPAddress.Broadcast) ? (byte)0x0B : (byte)0x0A;
        var body = apdu.ToArray();
        int length = 6 + body.Length;
        // BVLC header, then an NPDU of version 1 with the expecting-reply bit and no addresses.
        _transport.Send([0x81, function, (byte)(length >> 8), (byte)length, 0x01, expectingReply ? (byte)0x04 : (byte)0x00, .. body], endPoint);
    }

    private void OnMessage(byte[] datagram, IPEndPoint from)
    {
        if (datagram.Length < 6 || datagram[0] != 0x81) return;
        var source = BacnetAddress.FromEndPoint(from);
        int pos = 4;
        switch (datagram[1])
        {
            case 0x0A: // Original-Unicast-NPDU
            case 0x0B: // Original-Broadcast-NPDU
                break;
            case 0x04: // Forwarded-NPDU: the original sender's B/IP address comes first.
                source = new BacnetAddress(BacnetAddressTypes.IP, 0, datagram[4..10]);
                pos = 10;
                break;
            default:
                return;
        }

        if (datagram[pos] != 0x01) return;
        byte control = datagram[pos + 1];
        pos += 2;
        // A network layer message carries no APDU.
        if ((control & 0x80) != 0) return;
        // Destination (DNET, DLEN, DADR), source (SNET, SLEN, SADR), then the hop count.
        if ((control & 0x20) != 0) { pos += 2; pos += 1 + datagram[pos]; }
        if ((control & 0x08) != 0) { pos += 2; pos += 1 + datagram[pos]; }
        if ((control & 0x20) != 0) pos++;
        OnApdu(source, datagram, pos);
    }

    private void OnApdu(BacnetAddress source, byte[] d, int pos)
    {
        switch (d[pos] >> 4)
        {
            case 0: // Confirmed-Request
                if ((d[pos] & 0x08) != 0) return;
                var maxSegments = (BacnetMaxSegments)(d[pos + 1] & 0x70);
                byte invokeId = d[pos + 2];
                var request = new TagReader(d, pos + 4);
                switch ((BacnetConfirmedServices)d[pos + 3])
                {
                    case BacnetConfirmedServices.SERVICE_CONFIRMED_READ_PROPERTY:
                        var read = ReadPropertyReference(request);
                        OnReadPropertyRequest?.Invoke(this, source, invokeId, read.ObjectId, read.Property, maxSegments);
                        break;
                    case BacnetConfirmedServices.SERVICE_CONFIRMED_WRITE_PROPERTY:
                        var write = ReadPropertyReference(request);
                        request.Opening(3);
                        var value = new BacnetPropertyValue { property = write.Property, value = request.ValuesUntilClosing(3) };
                        OnWritePropertyRequest?.Invoke(this, source, invokeId, write.ObjectId, value, maxSegments);
                        break;
                }
                break;
            case 1: // Unconfirmed-Request
                var parameters = new TagReader(d, pos + 2);
                if (d[pos + 1] == 0x00)
                {
                    var device = (BacnetObjectId)parameters.Application().Value!;
                    var maxApdu = (uint)parameters.Application().Value!;
                    var segmentation = (BacnetSegmentations)(uint)parameters.Application().Value!;
                    var vendorId = (ushort)(uint)parameters.Application().Value!;
                    OnIam?.Invoke(this, source, device.instance, maxApdu, segmentation, vendorId);
                }
                else if (d[pos + 1] == 0x08)
                {
                    bool limited = !parameters.AtEnd;
                    OnWhoIs?.Invoke(this, source, limited ? (int)parameters.ContextUnsigned(0) : -1, limited ? (int)parameters.ContextUnsigned(1) : -1);
                }
                break;
            case 2: // Simple-ACK
                Answer(d[pos + 1], []);
                break;
            case 3: // Complex-ACK, unsegmented only
                Answer(d[pos + 1], (d[pos] & 0x08) != 0 ? null : d[(pos + 3)..]);
                break;
            case 5: // Error
            case 6: // Reject
            case 7: // Abort
                Answer(d[pos + 1], null);
                break;
        }
    }

    private void Answer(byte invokeId, byte[]? serviceData)
    {
        if (_pending.TryGetValue(invokeId, out var pending)) pending.TrySetResult(serviceData);
    }
}
