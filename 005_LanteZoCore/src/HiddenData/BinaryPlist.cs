/*
 * Reads Apple binary property list bytes and pulls out the strings and dates found by walking the
 * object graph from its top object. Strings and Dates each run Walk with a callback that keeps
 * only one kind of value: 's' for strings and 'd' for dates. Walk checks the header and trailer
 * first, then follows array and dictionary references recursively. Bad or out-of-range data stops
 * that branch quietly rather than throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace LanteZo.Core.HiddenData;

internal static class BinaryPlist
{
    public static List<string> Strings(ReadOnlySpan<byte> v)
    {
        List<string> result = [];

        Walk(v, (kind, value) =>
        {
            if (kind == 's')
            {
                result.Add((string)value);
            }
        });

        return result;
    }

    public static List<DateTime> Dates(ReadOnlySpan<byte> v)
    {
        List<DateTime> result = [];

        Walk(v, (kind, value) =>
        {
            if (kind == 'd')
            {
                result.Add((DateTime)value);
            }
        });

        return result;
    }

    private static void Walk(ReadOnlySpan<byte> v, Action<char, object> found)
    {
        // Input needs at least an 8-byte header plus a 32-byte trailer; otherwise the callback
        // never runs, so Strings and Dates return empty lists.
        if (v.Length < 40 || !v[..8].SequenceEqual("bplist00"u8))
        {
            return;
        }

        // Trailer byte 6 is the offset width and byte 7 the object-reference width, followed by
        // three big-endian 64-bit values: object count, top object index and offset-table start.
        ReadOnlySpan<byte> trailer = v[^32..];
        int offsetSize = trailer[6];
        int refSize = trailer[7];
        long count = BinaryPrimitives.ReadInt64BigEndian(trailer[8..]);
        long top = BinaryPrimitives.ReadInt64BigEndian(trailer[16..]);
        long table = BinaryPrimitives.ReadInt64BigEndian(trailer[24..]);

        // The offset table must fit before the trailer; e.g. count 10, offsetSize 2 and length 200
        // allow a table start of at most 148.
        if (offsetSize is < 1 or > 8 ||
            refSize is < 1 or > 8 ||
            count is < 1 or > 4096 ||
            top >= count ||
            table < 8 ||
            table > v.Length - 32 - (count * offsetSize))
        {
            return;
        }

        // A lambda or local function cannot capture a span, so the bytes are copied to an array
        // the local functions can use.
        byte[] bytes = v.ToArray();
        // The set is never cleared, so each object is reported at most once, even if it is shared
        // or part of a cycle.
        HashSet<long> visiting = [];

        // Builds a big-endian unsigned value from size bytes; bytes 0x01 0x02 with size 2 give
        // 258.
        long Read(int at, int size)
        {
            long value = 0;

            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | bytes[at + i];
            }

            return value;
        }

        long OffsetOf(long obj)
        {
            return Read((int)(table + (obj * offsetSize)), offsetSize);
        }

        void Visit(long obj, int depth)
        {
            if (depth > 8 || obj < 0 || obj >= count || !visiting.Add(obj))
            {
                return;
            }

            int position = (int)OffsetOf(obj);

            // An object must start after the header and before the offset table.
            if (position < 8 || position >= table)
            {
                return;
            }

            // The high nibble is the type and the low nibble the inline length; 0x5A is an ASCII
            // string of 10 chars.
            int marker = bytes[position];
            int type = marker >> 4;
            int small = marker & 15;
            int body = position + 1;
            int length = small;

            // A low nibble of 15 means the length follows as an integer object; for 0x5F 0x10
            // 0x14, size is 1, length is 20 and the body starts 3 bytes in.
            if ((type is 5 or 6 or 10 or 13) && small == 15)
            {
                int size = 1 << (bytes[position + 1] & 15);
                if (size > 8 || position + 2 + size > table)
                {
                    return;
                }
                long extended = Read(position + 2, size);
                if (extended < 0 || extended > table)
                {
                    return;
                }
                length = (int)extended;
                body = position + 2 + size;
            }

            switch (type)
            {
                case 5 when body + length <= table:
                    found('s', Encoding.ASCII.GetString(bytes, body, length));
                    break;
                case 6 when body + (length * 2) <= table:
                    found('s', Encoding.BigEndianUnicode.GetString(bytes, body, length * 2));
                    break;
                // Marker 0x33 is a date: a big-endian double of seconds from the reference moment
                // used below.
                case 3 when marker == 0x33 && position + 9 <= table:
                    double seconds = BitConverter.Int64BitsToDouble(
                        BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(position + 1)));

                    // These bounds keep AddSeconds inside DateTime's range.
                    if (double.IsFinite(seconds) && Math.Abs(seconds) < 1e11 &&
                        seconds > (DateTime.MinValue - new DateTime(2001, 1, 1)).TotalSeconds)
                    {
                        found('d', new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds));
                    }
                    break;
                case 10 when body + (length * refSize) <= table:
                    // Only the first 256 elements are followed.
                    int children = Math.Min(length, 256);

                    for (int i = 0; i < children; i++)
                    {
                        Visit(Read(body + i * refSize, refSize), depth + 1);
                    }
                    break;
                // Key references come first, then value references; at most 256 pairs are read.
                case 13 when body + (length * 2 * refSize) <= table:
                    int pairs = Math.Min(length, 256);

                    for (int i = 0; i < pairs; i++)
                    {
                        Visit(Read(body + i * refSize, refSize), depth + 1);
                        // Value references come after all length key references; with length 3 and
                        // refSize 1, pair i uses body+i and body+3+i.
                        Visit(Read(body + (length + i) * refSize, refSize), depth + 1);
                    }
                    break;
            }
        }

        Visit(top, 0);
    }
}
