// Stand-in for the BACnet/IP package, which is not served here: the tag encoding of BACnet
// (ASHRAE 135, clause 20.2) for the application and context tags the services use.
using System.Buffers.Binary;
using System.Text;

namespace System.IO.BACnet;

internal class TagWriter
{
    private readonly List<byte> _bytes = new();

    public TagWriter(params byte[] header) => _bytes.AddRange(header);

    public int Length => _bytes.Count;
    public byte[] ToArray() => _bytes.ToArray();

    private void Tag(byte number, bool context, int length)
    {
        byte first = (byte)((number <= 14 ? number << 4 : 0xF0) | (context ? 0x08 : 0));
        _bytes.Add((byte)(first | Math.Min(length, 5)));
        if (number > 14) _bytes.Add(number);
        if (length < 5) return;
        if (length <= 253) _bytes.Add((byte)length);
        else if (length <= ushort.MaxValue) { _bytes.Add(254); _bytes.Add((byte)(length >> 8)); _bytes.Add((byte)length); }
        else { _bytes.Add(255); var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, length); _bytes.AddRange(b); }
    }

    private void Content(byte number, bool context, byte[] content)
    {
        Tag(number, context, content.Length);
        _bytes.AddRange(content);
    }

    /// <summary>
    /// Only tag numbers 0 to 14 fit here. BACnet writes a larger opening or closing tag number as
    /// 0xF in the upper nibble followed by an extra byte, as Tag does, while this shift cuts the
    /// number's high bits.
    /// </summary>
    public void Opening(byte number) => _bytes.Add((byte)((number << 4) | 0x0E));
    public void Closing(byte number) => _bytes.Add((byte)((number << 4) | 0x0F));

    public void ContextUnsigned(byte number, uint value) => Content(number, true, Unsigned(value));
    public void ContextObjectId(byte number, BacnetObjectId id) => Content(number, true, ObjectId(id));

    public void Application(BacnetValue value)
    {
        byte tag = (byte)value.Tag;
        object? v = value.Value;
        switch (value.Tag)
        {
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL:
                Tag(tag, false, 0);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
                // The value stands in the length field; there is no content.
                Tag(tag, false, Convert.ToBoolean(v) ? 1 : 0);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
                Content(tag, false, Unsigned(Convert.ToUInt32(v)));
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
                Content(tag, false, Signed(Convert.ToInt32(v)));
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
                var real = new byte[4];
                BinaryPrimitives.WriteSingleBigEndian(real, Convert.ToSingle(v));
                Content(tag, false, real);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
                var dbl = new byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(dbl, Convert.ToDouble(v));
                Content(tag, false, dbl);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING:
                Content(tag, false, (byte[])v!);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
                // Character set 0: UTF-8.
                Content(tag, false, [0, .. Encoding.UTF8.GetBytes(Convert.ToString(v) ?? "")]);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING:
                var bits = ((BacnetBitString)v!).Bits;
                var packed = new byte[1 + (bits.Count + 7) / 8];
                packed[0] = (byte)((packed.Length - 1) * 8 - bits.Count);
                for (int i = 0; i < bits.Count; i++)
                    if (bits[i]) packed[1 + i / 8] |= (byte)(0x80 >> (i % 8));
                Content(tag, false, packed);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DATE:
                var date = (DateTime)v!;
                // Day of week: 1 is Monday, 7 is Sunday.
                Content(tag, false, [(byte)(date.Year - 1900), (byte)date.Month, (byte)date.Day, (byte)((int)(date.DayOfWeek + 6) % 7 + 1)]);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_TIME:
                var time = (DateTime)v!;
                Content(tag, false, [(byte)time.Hour, (byte)time.Minute, (byte)time.Second, (byte)(time.Millisecond / 10)]);
                break;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID:
                Content(tag, false, ObjectId((BacnetObjectId)v!));
                break;
            default:
                throw new NotSupportedException($"Application tag {value.Tag} is not supported.");
        }
    }

    private static byte[] Unsigned(uint value) =>
        BigEndian(value, value < 0x100 ? 1 : value < 0x10000 ? 2 : value < 0x1000000 ? 3 : 4);

    private static byte[] Signed(int value) =>
        BigEndian(value, value is >= -0x80 and < 0x80 ? 1 : value is >= -0x8000 and < 0x8000 ? 2 : value is >= -0x800000 and < 0x800000 ? 3 : 4);

    /// <summary>The lowest length bytes of value, most significant first.</summary>
    private static byte[] BigEndian(long value, int length)
    {
        var b = new byte[length];
        for (int i = 0; i < length; i++) b[i] = (byte)(value >> (8 * (length - 1 - i)));
        return b;
    }

    private static byte[] ObjectId(BacnetObjectId id)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, ((uint)id.type << 22) | (id.instance & 0x3FFFFF));
        return b;
    }
}

internal class TagReader(byte[] bytes, int offset)
{
    private int _pos = offset;

    public bool AtEnd => _pos >= bytes.Length;

    private (byte Number, bool Context, int Lvt, int Length) Tag()
    {
        byte first = bytes[_pos++];
        byte number = (byte)(first >> 4);
        if (number == 15) number = bytes[_pos++];
        int lvt = first & 7;
        int length = lvt;
        if (lvt == 5)
        {
            length = bytes[_pos++];
            if (length == 254) { length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(_pos)); _pos += 2; }
            else if (length == 255) { length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(_pos)); _pos += 4; }
        }
        return (number, (first & 0x08) != 0, lvt, length);
    }

    private ReadOnlySpan<byte> Take(int length)
    {
        var span = bytes.AsSpan(_pos, length);
        _pos += length;
        return span;
    }

    /// <summary>True when the next tag is the context tag with this number; nothing is consumed.</summary>
    public bool NextIsContext(byte number, int lvt = -1)
    {
        if (AtEnd) return false;
        int saved = _pos;
        var t = Tag();
        _pos = saved;
        return IsContext(t, number, lvt);
    }

    /// <summary>A context tag with this number: an opening (6) or closing (7) tag, or one with content (-1).</summary>
    private static bool IsContext((byte Number, bool Context, int Lvt, int Length) t, byte number, int lvt) =>
        t.Context && t.Number == number && (lvt < 0 ? t.Lvt < 6 : t.Lvt == lvt);

    private (byte Number, bool Context, int Lvt, int Length) ContextTag(byte number, int lvt = -1)
    {
        var t = Tag();
        if (!IsContext(t, number, lvt)) throw new InvalidDataException($"Context tag {number} expected.");
        return t;
    }

    public void Opening(byte number) => ContextTag(number, 6);
    public void Closing(byte number) => ContextTag(number, 7);

    public uint ContextUnsigned(byte number) => Unsigned(Take(ContextTag(number).Length));

    public BacnetObjectId ContextObjectId(byte number)
    {
        var t = ContextTag(number);
        if (t.Length != 4) throw new InvalidDataException($"Context tag {number} is no object identifier.");
        return ObjectId(Take(4));
    }

    /// <summary>Reads application-tagged values up to the closing context tag with this number.</summary>
    public List<BacnetValue> ValuesUntilClosing(byte number)
    {
        var values = new List<BacnetValue>();
        while (!NextIsContext(number, 7)) values.Add(Application());
        Closing(number);
        return values;
    }

    public BacnetValue Application()
    {
        var t = Tag();
        if (t.Context) throw new InvalidDataException("Application tag expected.");
        var tag = (BacnetApplicationTags)t.Number;
        if (tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN) return new BacnetValue(tag, t.Lvt != 0);
        var c = Take(t.Length);
        // BACnet names several character sets in the first content byte, but this stub skips that
        // byte and always decodes UTF-8. It also never reads a date's day-of-week byte. BACnet
        // uses 255 for an unspecified date or time field, and there is no case for it here. An
        // unspecified month, day, hour, minute, second or hundredth therefore throws in DateTime's
        // constructor, while an unspecified year reads as 2155.
        object? value = tag switch
        {
            BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL => null,
            BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT or BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED => Unsigned(c),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT => Signed(c),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => BinaryPrimitives.ReadSingleBigEndian(c),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => BinaryPrimitives.ReadDoubleBigEndian(c),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING => c.ToArray(),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING => Encoding.UTF8.GetString(c[1..]),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING => BitString(c),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_DATE => new DateTime(1900 + c[0], c[1], c[2]),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_TIME => new DateTime(1, 1, 1, c[0], c[1], c[2], c[3] * 10),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID => ObjectId(c),
            _ => throw new InvalidDataException($"Application tag {t.Number} is not supported.")
        };
        return new BacnetValue(tag, value);
    }

    private static uint Unsigned(ReadOnlySpan<byte> c)
    {
        uint v = 0;
        foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    private static int Signed(ReadOnlySpan<byte> c)
    {
        int v = (sbyte)c[0];
        foreach (var b in c[1..]) v = (v << 8) | b;
        return v;
    }

    private static BacnetObjectId ObjectId(ReadOnlySpan<byte> c)
    {
        uint raw = BinaryPrimitives.ReadUInt32BigEndian(c);
        return new BacnetObjectId((BacnetObjectTypes)(raw >> 22), raw & 0x3FFFFF);
    }

    private static BacnetBitString BitString(ReadOnlySpan<byte> c)
    {
        var bits = new BacnetBitString();
        for (int i = 0; i < (c.Length - 1) * 8 - c[0]; i++) bits.Bits.Add((c[1 + i / 8] & (0x80 >> (i % 8))) != 0);
        return bits;
    }
}
