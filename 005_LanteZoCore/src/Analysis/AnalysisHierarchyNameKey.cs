/*
 * Builds a byte key that orders captured names under one parent. The key is the 8-byte big-endian
 * parent, then each complemented and escaped name unit, then an FF FF terminator, then the 8-byte
 * big-endian id, which separates equal names. A first pass sizes the payload and a second pass
 * writes it into an array of exactly 18 bytes plus that payload. For "A" the key is the parent, FF
 * BE, FF FF, then the id: 20 bytes.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A bounded, escaped ordering key for arbitrary captured names and identities. Names are upper-cased
/// invariantly and each unit is stored complemented, so names under one parent order descending and
/// shorter names sort after their prefixes.
/// </summary>
internal static class AnalysisHierarchyNameKey
{
    internal static byte[] Create(ulong parent, ulong id, string name)
    {
        // A NUL unit would complement to FF FF and look the same as the terminator, so it is
        // refused; a zero id is refused as well.
        if (name.Length is < 1 or > 64 * 1024 || name.Contains('\0') || id == 0)
            throw new InvalidDataException("Invalid captured ordering name.");
        var folded = name.ToUpperInvariant();
        // The writing loop indexes folded and name at the same positions, so upper-casing that
        // changes the length cannot be encoded.
        if (folded.Length != name.Length)
            throw new IOException("The runtime cannot represent this captured name's bounded ordinal order.");
        var payload = 0;
        for (var index = 0; index < name.Length; index++)
        {
            var pair = char.IsHighSurrogate(name[index]) && index + 1 < name.Length && char.IsLowSurrogate(name[index + 1]);
            // A surrogate pair costs 5 bytes and U+FFFF costs 3 (complement 00 00 plus an FF
            // escape). Every other unit costs 2, including a lone surrogate.
            payload = checked(payload + (pair ? 5 : name[index] == '\uffff' ? 3 : 2));
            if (pair) index++;
        }
        if (payload > 128 * 1024 + 46)
            throw new IOException("A captured name exceeds the bounded ordering-key payload.");
        var key = new byte[18 + payload];
        BinaryPrimitives.WriteUInt64BigEndian(key, parent);
        var offset = 8;
        for (var index = 0; index < name.Length;)
        {
            var pair = char.IsHighSurrogate(name[index]) && index + 1 < name.Length && char.IsLowSurrogate(name[index + 1]);
            // The upper-cased unit is used only where OrdinalIgnoreCase agrees it matches the
            // original; otherwise the original unit is kept.
            var source = name.AsSpan(index, pair ? 2 : 1).Equals(folded.AsSpan(index, pair ? 2 : 1), StringComparison.OrdinalIgnoreCase)
                ? folded
                : name;
            if (pair)
            {
                var point = char.ConvertToUtf32(source[index], source[index + 1]);
                // A pair writes 00 00 and then its complemented plane byte, EF to FE for planes 1
                // to 16. It therefore sorts below U+FFFF's 00 00 FF, which keeps descending code
                // point order.
                key[offset++] = 0;
                key[offset++] = 0;
                key[offset++] = (byte)~(point >> 16);
                BinaryPrimitives.WriteUInt16BigEndian(key.AsSpan(offset), (ushort)~point);
                offset += 2;
            }
            else
            {
                var character = source[index];
                BinaryPrimitives.WriteUInt16BigEndian(key.AsSpan(offset), (ushort)~character);
                offset += 2;
                if (character == '\uffff') key[offset++] = 0xff;
            }
            index += pair ? 2 : 1;
        }
        key[offset++] = 0xff;
        key[offset++] = 0xff;
        BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(offset), id);
        return key;
    }
}
