/*
 * Reads and writes AMF0, the big-endian binary value format used in RTMP messages, mapping each
 * wire type to a .NET value: numbers to double, booleans to bool, short and long strings to
 * string, objects and ECMA arrays to Amf0.Object, strict arrays to List<object?>, dates to Date,
 * null to null and undefined to the Undefined singleton. ReadAll decodes values back to back until
 * the buffer ends, and WriteAll encodes a list in order, so decoded values can be edited through
 * Object.Set and encoded again. Every read goes through Take, which advances a shared cursor and
 * throws InvalidDataException on truncated input. Both directions cap nesting at MaxDepth.
 */
using System.Buffers.Binary;

namespace BelneTor.Client.Services.Studio;

internal static class Amf0
{
    /// <summary>
    /// Ordered property bag shared by AMF0 objects and ECMA arrays; a list rather than a dictionary
    /// keeps wire order on re-encoding and keeps duplicate names read from data.
    /// </summary>
    public sealed class Object
    {
        public Object(bool ecmaArray)
        {
            IsEcmaArray = ecmaArray;
        }

        public bool IsEcmaArray { get; }
        public List<KeyValuePair<string, object?>> Properties { get; } = [];

        /// <summary>
        /// A missing name yields null, the same as a property explicitly set to null, because the
        /// default KeyValuePair has a null Value.
        /// </summary>
        public object? Get(string name) => Properties.FirstOrDefault(p => p.Key == name).Value;

        public void Set(string name, object? value)
        {
            // Replaces the first property with this name in place, keeping its position; otherwise
            // the new property goes at the end.
            var idx = Properties.FindIndex(p => p.Key == name);
            if (idx >= 0) Properties[idx] = new KeyValuePair<string, object?>(name, value);
            else Properties.Add(new KeyValuePair<string, object?>(name, value));
        }
    }

    /// <summary>
    /// Date as carried on the wire: a double millisecond count and a signed 16-bit time-zone field,
    /// both kept raw with no conversion.
    /// </summary>
    public sealed record Date(double Milliseconds, short TimeZone);

    /// <summary>
    /// Stands for the AMF0 undefined type, distinct from null; WriteValue matches on the type, so
    /// any instance encodes the same.
    /// </summary>
    public sealed class Undefined
    {
        public static readonly Undefined Value = new();
    }

    /// <summary>
    /// Reading and writing both throw beyond this depth, so deeply nested input or a
    /// self-referencing object graph fails with InvalidDataException instead of overflowing the
    /// stack.
    /// </summary>
    private const int MaxDepth = 32;

    public static List<object?> ReadAll(ReadOnlySpan<byte> data)
    {
        var list = new List<object?>();
        // An empty span gives an empty list, and a partial value at the end throws rather than
        // being dropped.
        var p = 0;
        while (p < data.Length) list.Add(ReadValue(data, ref p, 0));
        return list;
    }

    public static byte[] WriteAll(List<object?> values)
    {
        var ms = new MemoryStream();
        // An unsupported value type anywhere in the list throws, and then no bytes are returned.
        foreach (var v in values) WriteValue(ms, v, 0);
        return ms.ToArray();
    }

    private static object? ReadValue(ReadOnlySpan<byte> d, ref int p, int depth)
    {
        if (depth > MaxDepth) throw new InvalidDataException("AMF nesting too deep");
        // The marker byte selects the type; for example bytes 02 00 03 followed by three more
        // bytes decode as a 3-byte UTF-8 string.
        var marker = Take(d, ref p, 1)[0];
        switch (marker)
        {
            case 0x00:
                return BinaryPrimitives.ReadDoubleBigEndian(Take(d, ref p, 8));
            case 0x01:
                return Take(d, ref p, 1)[0] != 0;
            case 0x02:
                return ReadString(d, ref p, BinaryPrimitives.ReadUInt16BigEndian(Take(d, ref p, 2)));
            case 0x03:
                return ReadProperties(d, ref p, new Object(false), depth);
            case 0x05:
                return null;
            case 0x06:
                return Undefined.Value;
            case 0x08:
                // ECMA array: the 4-byte count is skipped and entries are read like object
                // properties until the end marker.
                Take(d, ref p, 4);
                return ReadProperties(d, ref p, new Object(true), depth);
            case 0x0A:
            {
                var count = BinaryPrimitives.ReadUInt32BigEndian(Take(d, ref p, 4));
                // Each element needs at least one marker byte, so a count larger than the
                // remaining bytes cannot be satisfied; rejecting it here also stops a huge count
                // from sizing the list.
                if (count > d.Length - p) throw new InvalidDataException("AMF array too long");
                var arr = new List<object?>((int)count);
                for (uint i = 0; i < count; i++) arr.Add(ReadValue(d, ref p, depth + 1));
                return arr;
            }
            case 0x0B:
            {
                var ms = BinaryPrimitives.ReadDoubleBigEndian(Take(d, ref p, 8));
                var tz = BinaryPrimitives.ReadInt16BigEndian(Take(d, ref p, 2));
                return new Date(ms, tz);
            }
            case 0x0C:
                // The 32-bit long-string length is capped at int.MaxValue so the cast cannot turn
                // negative; Take then rejects any length beyond the remaining data.
                return ReadString(d, ref p, (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(Take(d, ref p, 4)), int.MaxValue));
            default:
                throw new InvalidDataException($"Unsupported AMF0 marker {marker}");
        }
    }

    /// <summary>
    /// Reads name/value pairs until an empty name directly followed by the 0x09 end marker; an
    /// empty name followed by anything else is read as a real empty-named property, and duplicate
    /// names are appended in order.
    /// </summary>
    private static Object ReadProperties(ReadOnlySpan<byte> d, ref int p, Object obj, int depth)
    {
        while (true)
        {
            var nameLen = BinaryPrimitives.ReadUInt16BigEndian(Take(d, ref p, 2));
            if (nameLen == 0 && p < d.Length && d[p] == 0x09)
            {
                p++;
                return obj;
            }

            var name = ReadString(d, ref p, nameLen);
            obj.Properties.Add(new KeyValuePair<string, object?>(name, ReadValue(d, ref p, depth + 1)));
        }
    }

    private static string ReadString(ReadOnlySpan<byte> d, ref int p, int length)
        => System.Text.Encoding.UTF8.GetString(Take(d, ref p, length));

    private static ReadOnlySpan<byte> Take(ReadOnlySpan<byte> d, ref int p, int count)
    {
        // Subtracting p from the length instead of adding count to p keeps the bounds check free
        // of integer overflow.
        if (count < 0 || count > d.Length - p) throw new InvalidDataException("Truncated AMF data");
        var span = d.Slice(p, count);
        p += count;
        return span;
    }

    /// <summary>
    /// Only the exact runtime types below are encodable; an int or float is not widened to double
    /// and reaches the unsupported case.
    /// </summary>
    private static void WriteValue(MemoryStream ms, object? v, int depth)
    {
        if (depth > MaxDepth) throw new InvalidDataException("AMF nesting too deep");
        // One 8-byte scratch buffer serves every fixed-size field; shorter fields write only its
        // leading slice.
        Span<byte> scratch = stackalloc byte[8];
        switch (v)
        {
            case null:
                ms.WriteByte(0x05);
                break;
            case Undefined:
                ms.WriteByte(0x06);
                break;
            case double dbl:
                ms.WriteByte(0x00);
                BinaryPrimitives.WriteDoubleBigEndian(scratch, dbl);
                ms.Write(scratch);
                break;
            case bool b:
                ms.WriteByte(0x01);
                ms.WriteByte(b ? (byte)1 : (byte)0);
                break;
            case string s:
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                // Up to 65535 UTF-8 bytes use the short-string marker with a 2-byte length; longer
                // strings switch to the long-string marker with a 4-byte length, matching the two
                // reader cases.
                if (bytes.Length <= 0xFFFF)
                {
                    ms.WriteByte(0x02);
                    BinaryPrimitives.WriteUInt16BigEndian(scratch, (ushort)bytes.Length);
                    ms.Write(scratch[..2]);
                }
                else
                {
                    ms.WriteByte(0x0C);
                    BinaryPrimitives.WriteUInt32BigEndian(scratch, (uint)bytes.Length);
                    ms.Write(scratch[..4]);
                }

                ms.Write(bytes);
                break;
            }
            case Object obj:
            {
                ms.WriteByte(obj.IsEcmaArray ? (byte)0x08 : (byte)0x03);
                if (obj.IsEcmaArray)
                {
                    // ECMA arrays carry a 4-byte entry count ahead of their properties; plain
                    // objects have none.
                    BinaryPrimitives.WriteUInt32BigEndian(scratch, (uint)obj.Properties.Count);
                    ms.Write(scratch[..4]);
                }

                foreach (var (name, value) in obj.Properties)
                {
                    var nb = System.Text.Encoding.UTF8.GetBytes(name);
                    BinaryPrimitives.WriteUInt16BigEndian(scratch, (ushort)nb.Length);
                    ms.Write(scratch[..2]);
                    ms.Write(nb);
                    WriteValue(ms, value, depth + 1);
                }

                // An empty name plus the 0x09 marker closes the object, which is exactly what
                // ReadProperties looks for.
                ms.Write(new byte[] { 0, 0, 9 });
                break;
            }
            case List<object?> list:
                ms.WriteByte(0x0A);
                BinaryPrimitives.WriteUInt32BigEndian(scratch, (uint)list.Count);
                ms.Write(scratch[..4]);
                foreach (var item in list) WriteValue(ms, item, depth + 1);
                break;
            case Date date:
                ms.WriteByte(0x0B);
                BinaryPrimitives.WriteDoubleBigEndian(scratch, date.Milliseconds);
                ms.Write(scratch);
                BinaryPrimitives.WriteInt16BigEndian(scratch, date.TimeZone);
                ms.Write(scratch[..2]);
                break;
            default:
                throw new InvalidDataException("Unsupported AMF0 value");
        }
    }
}
