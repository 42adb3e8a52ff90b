// Stand-in for the BACnet/IP package, which is not served here: the types the adapters use,
// with the numbers of the BACnet standard (ASHRAE 135).
using System.Net;

namespace System.IO.BACnet;

public enum BacnetAddressTypes { None, IP }

public enum BacnetApplicationTags
{
    BACNET_APPLICATION_TAG_NULL = 0,
    BACNET_APPLICATION_TAG_BOOLEAN = 1,
    BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
    BACNET_APPLICATION_TAG_SIGNED_INT = 3,
    BACNET_APPLICATION_TAG_REAL = 4,
    BACNET_APPLICATION_TAG_DOUBLE = 5,
    BACNET_APPLICATION_TAG_OCTET_STRING = 6,
    BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
    BACNET_APPLICATION_TAG_BIT_STRING = 8,
    BACNET_APPLICATION_TAG_ENUMERATED = 9,
    BACNET_APPLICATION_TAG_DATE = 10,
    BACNET_APPLICATION_TAG_TIME = 11,
    BACNET_APPLICATION_TAG_OBJECT_ID = 12
}

public enum BacnetObjectTypes : uint
{
    OBJECT_ANALOG_INPUT = 0,
    OBJECT_ANALOG_OUTPUT = 1,
    OBJECT_ANALOG_VALUE = 2,
    OBJECT_BINARY_INPUT = 3,
    OBJECT_BINARY_OUTPUT = 4,
    OBJECT_BINARY_VALUE = 5,
    OBJECT_CALENDAR = 6,
    OBJECT_COMMAND = 7,
    OBJECT_DEVICE = 8,
    OBJECT_EVENT_ENROLLMENT = 9,
    OBJECT_FILE = 10,
    OBJECT_GROUP = 11,
    OBJECT_LOOP = 12,
    OBJECT_MULTI_STATE_INPUT = 13,
    OBJECT_MULTI_STATE_OUTPUT = 14,
    OBJECT_NOTIFICATION_CLASS = 15,
    OBJECT_PROGRAM = 16,
    OBJECT_SCHEDULE = 17,
    OBJECT_AVERAGING = 18,
    OBJECT_MULTI_STATE_VALUE = 19,
    OBJECT_TRENDLOG = 20,
    OBJECT_LIFE_SAFETY_POINT = 21,
    OBJECT_LIFE_SAFETY_ZONE = 22,
    OBJECT_ACCUMULATOR = 23,
    OBJECT_PULSE_CONVERTER = 24,
    OBJECT_EVENT_LOG = 25,
    OBJECT_GLOBAL_GROUP = 26,
    OBJECT_TREND_LOG_MULTIPLE = 27,
    OBJECT_LOAD_CONTROL = 28,
    OBJECT_STRUCTURED_VIEW = 29,
    OBJECT_ACCESS_DOOR = 30,
    OBJECT_TIMER = 31,
    OBJECT_ACCESS_CREDENTIAL = 32,
    OBJECT_ACCESS_POINT = 33,
    OBJECT_ACCESS_RIGHTS = 34,
    OBJECT_ACCESS_USER = 35,
    OBJECT_ACCESS_ZONE = 36,
    OBJECT_CREDENTIAL_DATA_INPUT = 37,
    OBJECT_NETWORK_SECURITY = 38,
    OBJECT_BITSTRING_VALUE = 39,
    OBJECT_CHARACTERSTRING_VALUE = 40,
    OBJECT_DATE_PATTERN_VALUE = 41,
    OBJECT_DATE_VALUE = 42,
    OBJECT_DATETIME_PATTERN_VALUE = 43,
    OBJECT_DATETIME_VALUE = 44,
    OBJECT_INTEGER_VALUE = 45,
    OBJECT_LARGE_ANALOG_VALUE = 46,
    OBJECT_OCTETSTRING_VALUE = 47,
    OBJECT_POSITIVE_INTEGER_VALUE = 48,
    OBJECT_TIME_PATTERN_VALUE = 49,
    OBJECT_TIME_VALUE = 50,
    OBJECT_NOTIFICATION_FORWARDER = 51,
    OBJECT_ALERT_ENROLLMENT = 52,
    OBJECT_CHANNEL = 53,
    OBJECT_LIGHTING_OUTPUT = 54,
    OBJECT_BINARY_LIGHTING_OUTPUT = 55,
    OBJECT_NETWORK_PORT = 56
}

public enum BacnetPropertyIds : uint
{
    PROP_APPLICATION_SOFTWARE_VERSION = 12,
    PROP_DESCRIPTION = 28,
    PROP_DEVICE_TYPE = 31,
    PROP_LOCAL_DATE = 56,
    PROP_LOCAL_TIME = 57,
    PROP_MAX_APDU_LENGTH_ACCEPTED = 62,
    PROP_MODEL_NAME = 70,
    PROP_OBJECT_IDENTIFIER = 75,
    PROP_OBJECT_LIST = 76,
    PROP_OBJECT_NAME = 77,
    PROP_OBJECT_TYPE = 79,
    PROP_OUT_OF_SERVICE = 81,
    PROP_PRESENT_VALUE = 85,
    PROP_PRIORITY_ARRAY = 87,
    PROP_PROTOCOL_VERSION = 98,
    PROP_SEGMENTATION_SUPPORTED = 107,
    PROP_STATUS_FLAGS = 111,
    PROP_SYSTEM_STATUS = 112,
    PROP_VENDOR_IDENTIFIER = 120,
    PROP_VENDOR_NAME = 121,
    PROP_PROTOCOL_REVISION = 139,
    PROP_SERIAL_NUMBER = 372
}

public enum BacnetSegmentations
{
    SEGMENTATION_BOTH = 0,
    SEGMENTATION_TRANSMIT = 1,
    SEGMENTATION_RECEIVE = 2,
    SEGMENTATION_NONE = 3
}

/// <summary>
/// The max-segments-accepted field of a confirmed request, as it stands in bits 6..4.
/// </summary>
public enum BacnetMaxSegments : byte
{
    MAX_SEG0 = 0x00,
    MAX_SEG2 = 0x10,
    MAX_SEG4 = 0x20,
    MAX_SEG8 = 0x30,
    MAX_SEG16 = 0x40,
    MAX_SEG32 = 0x50,
    MAX_SEG64 = 0x60,
    MAX_SEG65 = 0x70
}

public enum BacnetConfirmedServices : byte
{
    SERVICE_CONFIRMED_READ_PROPERTY = 12,
    SERVICE_CONFIRMED_WRITE_PROPERTY = 15
}

public enum BacnetErrorClasses : uint
{
    ERROR_CLASS_OBJECT = 1,
    ERROR_CLASS_PROPERTY = 2
}

public enum BacnetErrorCodes : uint
{
    ERROR_CODE_UNKNOWN_OBJECT = 31,
    ERROR_CODE_WRITE_ACCESS_DENIED = 40
}

/// <summary>
/// A BACnet/IP address: four address bytes and the UDP port, big-endian.
/// </summary>
public class BacnetAddress
{
    public BacnetAddressTypes type;
    public ushort net;
    public byte[] adr;

    public BacnetAddress(BacnetAddressTypes addressType, ushort network, byte[] address)
    {
        type = addressType;
        net = network;
        adr = address;
    }

    internal static BacnetAddress FromEndPoint(IPEndPoint ep)
    {
        var bytes = new byte[6];
        ep.Address.MapToIPv4().GetAddressBytes().CopyTo(bytes, 0);
        bytes[4] = (byte)(ep.Port >> 8);
        bytes[5] = (byte)ep.Port;
        return new BacnetAddress(BacnetAddressTypes.IP, 0, bytes);
    }

    internal IPEndPoint ToEndPoint() => new(new IPAddress(adr.AsSpan(0, 4)), (adr[4] << 8) | adr[5]);

    public override string ToString() =>
        type == BacnetAddressTypes.IP && adr.Length == 6 ? ToEndPoint().ToString() : Convert.ToHexString(adr);
}

public struct BacnetObjectId
{
    public BacnetObjectTypes type;
    public uint instance;

    public BacnetObjectId(BacnetObjectTypes objectType, uint objectInstance)
    {
        type = objectType;
        instance = objectInstance;
    }

    public override string ToString() => $"{type}:{instance}";
}

public struct BacnetPropertyReference
{
    public uint propertyIdentifier;
    /// <summary>uint.MaxValue: the whole property; 0: an array's length; else a 1-based index.</summary>
    public uint propertyArrayIndex;

    public BacnetPropertyReference(uint id, uint arrayIndex)
    {
        propertyIdentifier = id;
        propertyArrayIndex = arrayIndex;
    }
}

public struct BacnetPropertyValue
{
    public BacnetPropertyReference property;
    public IList<BacnetValue> value;
}

public struct BacnetValue
{
    public BacnetApplicationTags Tag;
    public object? Value;

    public BacnetValue(BacnetApplicationTags tag, object? value)
    {
        Tag = tag;
        Value = value;
    }

    public override string ToString() => Value?.ToString() ?? "";
}

public class BacnetBitString
{
    internal readonly List<bool> Bits = new();

    public void SetBit(byte bitNumber, bool value)
    {
        while (Bits.Count <= bitNumber) Bits.Add(false);
        Bits[bitNumber] = value;
    }

    public override string ToString() => string.Concat(Bits.Select(b => b ? '1' : '0'));
}
