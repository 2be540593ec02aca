/*
 * Sorts the attributes by the bytes of their UTF-8 names and computes one SHA-256 digest over the
 * whole set. Two inventories with the same names and values in any input order therefore get the
 * same Digest. Attributes is a read-only view over the list passed in, which is sorted in place.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

internal sealed partial class ArchiveUnixExtendedAttributes
{
    /// <summary>
    /// Keeps the attributes sorted by ordinal UTF-8 name. The digest covers the count and every
    /// name and value, each after its length.
    /// </summary>
    private ArchiveUnixExtendedAttributes(List<Attribute> values)
    {
        // The sort comes first because the digest below is taken in list order.
        values.Sort(static (left, right) => CompareUtf8(left.Name, right.Name));
        Attributes = values.AsReadOnly();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> number = stackalloc byte[4];
        // The digest prefixes the count and every length, so "ab" then "c" hashes differently from
        // "a" then "bc".
        BinaryPrimitives.WriteInt32LittleEndian(number, values.Count);
        hash.AppendData(number);
        foreach (var attribute in values)
        {
            byte[] name = Utf8.GetBytes(attribute.Name);
            BinaryPrimitives.WriteInt32LittleEndian(number, name.Length);
            hash.AppendData(number);
            hash.AppendData(name);
            BinaryPrimitives.WriteInt32LittleEndian(number, attribute.Value.Length);
            hash.AppendData(number);
            hash.AppendData(attribute.Value);
        }
        Digest = Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// This compares UTF-8 bytes. For characters beyond U+FFFF against ones in U+E000–U+FFFF, it
    /// can order differently from an ordinal UTF-16 comparison.
    /// </summary>
    private static int CompareUtf8(string left, string right) =>
        Utf8.GetBytes(left).AsSpan().SequenceCompareTo(Utf8.GetBytes(right));
}
