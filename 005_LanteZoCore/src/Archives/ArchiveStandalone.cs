namespace LanteZo.Core.Archives;

/// <summary>
/// The standalone (compression-only) profiles: gzip, bzip2 and zstd files that
/// hold a single <c>content</c> member.
/// </summary>
public static class ArchiveStandalone
{
    /// <summary>
    /// The single member every standalone file holds; its length and SHA-256
    /// describe the decompressed stream.
    /// </summary>
    public const string MemberName = "content";

    /// <summary>
    /// Shown when folder or member operations are requested on a compressed file.
    /// </summary>
    public const string MemberChangesUnavailable =
        "A compressed file holds exactly one file: it has no folders, and its " +
        "contents cannot be renamed or deleted inside it. Rename or delete the " +
        "compressed file itself from its folder, or copy one file onto it with F5 " +
        "to replace its contents.";

    // True for the bare-stream profiles of gzip, bzip2 and zstd.
    public static bool IsStandalone(ArchiveWriteFormat format) =>
        format is ArchiveWriteFormat.Gzip
               or ArchiveWriteFormat.Bzip2
               or ArchiveWriteFormat.Zstd;

    /// <summary>
    /// Only the three standalone formats have a suffix; any other format throws.
    /// </summary>
    public static string Suffix(ArchiveWriteFormat format) => format switch
    {
        ArchiveWriteFormat.Gzip => ".gz",
        ArchiveWriteFormat.Bzip2 => ".bz2",
        ArchiveWriteFormat.Zstd => ".zst",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    // Standalone feature bytes: gzip carries the OS byte and a flag byte
    // derived from the compression level; bzip2 the block size; zstd the
    // checksum flag.
    public static byte[] Features(
        ArchiveWriteProfile profile,
        byte operatingSystem = 255,
        byte? extraFlags = null,
        byte bzip2BlockSize = 9,
        byte zstdChecksum = 1)
    {
        // The leading byte tags the format (5 gzip, 6 bzip2, 7 zstd), which keeps these apart from
        // the TAR feature tags 1..4.
        ArgumentNullException.ThrowIfNull(profile);
        // When no flag byte is given, the gzip flag comes from Flags, which throws for compression
        // levels outside 0..3.
        byte[] features = profile.Format switch
        {
            ArchiveWriteFormat.Gzip => [
                5,
                operatingSystem,
                extraFlags ?? ArchiveTarFeatures.Flags(profile.CompressionLevel)],
            ArchiveWriteFormat.Bzip2 => [
                6, bzip2BlockSize],
            ArchiveWriteFormat.Zstd => [
                7, zstdChecksum],
            _ => throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest, "Not a standalone compressed-file profile.")
        };
        // Non-default arguments are checked too, so zstdChecksum 0 or a block size of 0 or 10
        // throws here.
        Validate(profile, features);
        return features;
    }

    // gzip: a flag byte of 0, 2 or 4; bzip2: a block size of 1..9;
    // zstd: checksums on only.
    public static void Validate(ArchiveWriteProfile profile, ReadOnlySpan<byte> features)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The OS byte is not checked. For gzip, any of the flags 0, 2 or 4 passes whatever the
        // profile's level.
        bool valid = profile.Format switch
        {
            ArchiveWriteFormat.Gzip => features.Length == 3
                                       && features[0] == 5
                                       && features[2] is 0 or 2 or 4,
            ArchiveWriteFormat.Bzip2 => features.Length == 2
                                        && features[0] == 6
                                        && features[1] is >= 1 and <= 9,
            ArchiveWriteFormat.Zstd => features.Length == 2
                                       && features[0] == 7
                                       && features[1] == 1,
            _ => false
        };
        // Unknown formats, wrong lengths and wrong tag bytes all end in the same
        // UnsupportedFeature refusal.
        if (!valid)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "The compressed file's wrapper is outside its admitted profile.");
        }
    }

    /// <summary>
    /// The expected manifest of one admitted standalone output: a single File
    /// <c>content</c> member, decompressed length and SHA-256 as facts.
    /// </summary>
    public static ArchiveWriteManifest Manifest(
        ArchiveWriteProfile profile, long length, string sha256, ReadOnlySpan<byte> features)
    {
        // The features are validated first, so no manifest is ever built around feature bytes that
        // would be refused.
        Validate(profile, features);
        return new ArchiveWriteManifest(
            profile,
            [new ArchiveManifestMember(MemberName, ArchiveMemberType.File, 0, length, sha256, default)],
            features);
    }

    // The refusal for any request that does not name exactly one file.
    public static ArchiveWriteException OneFileOnly() => new(
        ArchiveWriteReason.InvalidRequest,
        "A compressed file holds exactly one file. Choose a TAR-based " +
        "archive (for example TAR + gzip) for several items.");
}
