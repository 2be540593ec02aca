/*
 * Converts a write profile to and from a fixed image of little-endian 32-bit slots, and to and
 * from a JSON object with one number per slot. Version 1 fills four slots (16 bytes); version 2
 * fills thirteen (52 bytes), adding codec, encryption and algorithm options. Write and Decode are
 * inverses: Write zeroes every slot it does not set, and Decode accepts a version-2 image only if
 * the slots used by other formats are zero. Read and FromJson both check length or field count
 * first, then hand the bytes to Decode.
 */
namespace LanteZo.Core.Archives;

using System.Buffers.Binary;
using System.Text.Json.Nodes;

/// <summary>The write-affecting profile's exact linear image.</summary>
internal static class ArchiveWriteProfileEncoding
{
    /// <summary>
    /// Slot i of the image is named Fields[i] in JSON, so the order here is the wire order.
    /// </summary>
    private static readonly string[] Fields =
        ["format", "version", "level", "dictionary", "codec", "filter", "modelOrder",
         "modelMemory", "deltaDistance", "header", "encryption", "countPower", "algorithm"];
    /// <summary>
    /// 16 bytes is four slots; 52 bytes is thirteen slots of four bytes each.
    /// </summary>
    internal const int LegacyBytes = 16, MaximumBytes = 52;

    internal static int Length(ArchiveWriteProfile profile) => Length(profile.Version);

    /// <summary>
    /// Versions other than 1 and 2 throw, so every caller rejects an unknown version before
    /// touching slots.
    /// </summary>
    private static int Length(int version) => version switch
    {
        1 => LegacyBytes,
        2 => MaximumBytes,
        _ => throw ArchiveEncryptionOptions.Invalid(),
    };

    internal static int Write(ArchiveWriteProfile profile, Span<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var total = Length(profile);
        // Slicing throws if the caller's span is shorter than the profile's length.
        bytes = bytes[..total];
        // Clearing leaves unset slots at zero, which Decode requires for the slots of other
        // formats.
        bytes.Clear();
        Put(bytes, 0, (int)profile.Format);
        Put(bytes, 1, profile.Version);
        Put(bytes, 2, profile.CompressionLevel);
        Put(bytes, 3, profile.DictionaryBytes);
        if (profile.Version == 2)
        {
            if (profile.SevenZip is { } sevenZip)
            {
                Put(bytes, 4, (int)sevenZip.Codec);
                Put(bytes, 5, (int)sevenZip.Filter);
                Put(bytes, 6, sevenZip.ModelOrder);
                Put(bytes, 7, sevenZip.ModelMemoryBytes);
                Put(bytes, 8, sevenZip.DeltaDistance);
                Put(bytes, 9, (int)sevenZip.HeaderCompression);
            }

            if (profile.Cab is { } cab)
            {
                // The CAB method reuses slot 4, the 7-Zip codec slot.
                Put(bytes, 4, (int)cab.Method);
            }

            Put(bytes, 10, (int)profile.Encryption.Mode);
            Put(bytes, 11, profile.Encryption.CountPower);
            // Zero stands for "no RAR5 options"; Decode requires zero here for 7-Zip and CAB.
            Put(bytes, 12, profile.Rar5?.AlgorithmVersion ?? 0);
        }
        return total;
    }

    internal static void Write(BinaryWriter writer, ArchiveWriteProfile profile)
    {
        Span<byte> bytes = stackalloc byte[MaximumBytes];
        var total = Write(profile, bytes);
        writer.Write(bytes[..total]);
    }

    internal static ArchiveWriteProfile Read(ref ReadOnlySpan<byte> bytes)
    {
        // The version is read from offset 4, so at least the 16-byte legacy image must be present.
        if (bytes.Length < LegacyBytes) { throw ArchiveEncryptionOptions.Invalid(); }
        var total = Length(BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]));
        if (bytes.Length < total) { throw ArchiveEncryptionOptions.Invalid(); }
        var profile = Decode(bytes[..total]);
        // The span is advanced past the profile so the caller can read what follows it.
        bytes = bytes[total..];
        return profile;
    }

    internal static ArchiveWriteProfile Decode(ReadOnlySpan<byte> bytes)
    {
        // The length must match the version exactly; a 52-byte image that claims version 1 throws.
        if (bytes.Length < LegacyBytes || bytes.Length != Length(BinaryPrimitives.ReadInt32LittleEndian(bytes[4..])))
        {
            throw ArchiveEncryptionOptions.Invalid();
        }
        var format = (ArchiveWriteFormat)Value(bytes, 0);
        var version = Value(bytes, 1);
        var level = Value(bytes, 2);
        var dictionary = Value(bytes, 3);
        if (version == 1)
        {
            // Version 1 carries no format options and no encryption.
            return new(format, version, level, dictionary, null, null, null, null);
        }

        var encryption = new ArchiveEncryptionOptions((ArchiveEncryptionMode)Value(bytes, 10), Value(bytes, 11));
        // Only 7-Zip, RAR5 and CAB decode at version 2, and each needs the other formats' slots to
        // be zero. For example, a RAR5 image with codec slot 4 = 1 throws, and so does a Zip image
        // at version 2.
        ArchiveWriteProfile result = format switch
        {
            ArchiveWriteFormat.SevenZip when Value(bytes, 12) == 0 =>
                new(format, 2, level, dictionary,
                    new((ArchiveSevenZipCodec)Value(bytes, 4), (ArchiveSevenZipFilter)Value(bytes, 5),
                        Value(bytes, 6), Value(bytes, 7), Value(bytes, 8),
                        (ArchiveSevenZipHeaderCompression)Value(bytes, 9)), null, encryption, null),
            ArchiveWriteFormat.Rar5 when Value(bytes, 4) == 0 && Value(bytes, 5) == 0
                && Value(bytes, 6) == 0 && Value(bytes, 7) == 0 && Value(bytes, 8) == 0 && Value(bytes, 9) == 0 =>
                new(format, 2, level, dictionary,
                    null, new(Value(bytes, 12)), encryption, null),
            ArchiveWriteFormat.Cab when Value(bytes, 5) == 0 && Value(bytes, 6) == 0 && Value(bytes, 7) == 0
                && Value(bytes, 8) == 0 && Value(bytes, 9) == 0 && Value(bytes, 12) == 0 =>
                new(format, 2, level, dictionary,
                    null, null, encryption, new((ArchiveCabMethod)Value(bytes, 4))),
            _ => throw ArchiveEncryptionOptions.Invalid(),
        };
        return result;
    }

    /// <summary>The closed host declaration form: one number for each field of the profile's version.</summary>
    internal static JsonObject ToJson(ArchiveWriteProfile profile)
    {
        Span<byte> bytes = stackalloc byte[MaximumBytes];
        var total = Write(profile, bytes);
        JsonObject result = [];
        // total / 4 gives 4 entries for version 1 and 13 for version 2.
        for (var i = 0; i < total / 4; i++)
        {
            result[Fields[i]] = BinaryPrimitives.ReadInt32LittleEndian(bytes[(i * 4)..]);
        }

        return result;
    }

    internal static ArchiveWriteProfile FromJson(JsonObject profile)
    {
        if (profile["version"] is not JsonValue version || !version.TryGetValue(out int versionValue))
        {
            throw new ArgumentException("Invalid archive profile version.");
        }

        var total = Length(versionValue);
        // An exact count, together with every expected name being present, rules out extra keys.
        if (profile.Count != total / 4) { throw new ArgumentException("Incomplete or unknown archive profile fields."); }
        Span<byte> bytes = stackalloc byte[MaximumBytes];
        for (var i = 0; i < total / 4; i++)
        {
            if (profile[Fields[i]] is not JsonValue value || !value.TryGetValue(out int number))
            {
                throw new ArgumentException("Invalid archive profile option.");
            }
            BinaryPrimitives.WriteInt32LittleEndian(bytes[(i * 4)..], number);
        }
        // Decode applies the same format checks as a binary image.
        return Decode(bytes[..total]);
    }
    /// <summary>
    /// A slot index maps to byte offset index × 4.
    /// </summary>
    private static void Put(Span<byte> bytes, int index, int value) =>
        BinaryPrimitives.WriteInt32LittleEndian(bytes[(index * 4)..], value);
    private static int Value(ReadOnlySpan<byte> bytes, int index) =>
        BinaryPrimitives.ReadInt32LittleEndian(bytes[(index * 4)..]);
}
