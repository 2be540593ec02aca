/*
 * Builds and checks feature byte arrays for TAR profiles. Each array has a leading byte fixed per
 * format (1 to 4), then a dialect byte that must be 1 or 2, then the wrapper's bytes. Create fills
 * in defaults and passes the array through Validate, so it never returns bytes that Validate
 * rejects. Flags and Level translate between compression levels, gzip flag bytes and .NET
 * compression levels.
 */
namespace LanteZo.Core.Archives;

public static class ArchiveTarFeatures
{
    /// <summary>
    /// With extraFlags null, the gzip byte comes from the level: TarGzip at level 3 with dialect 1
    /// gives [2, 1, 255, 2].
    /// </summary>
    public static byte[] Create(
        ArchiveWriteProfile profile,
        byte dialect,
        byte operatingSystem = 255,
        byte? extraFlags = null,
        byte bzip2BlockSize = 9,
        byte zstdChecksum = 1)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A non-TAR format yields an empty array, which Validate rejects with UnsupportedFeature.
        byte[] features = profile.Format switch
        {
            ArchiveWriteFormat.Tar => [
                1, dialect],
            ArchiveWriteFormat.TarGzip => [
                2, dialect, operatingSystem,
                extraFlags ?? Flags(profile.CompressionLevel)],
            ArchiveWriteFormat.TarBzip2 => [
                3, dialect, bzip2BlockSize],
            ArchiveWriteFormat.TarZstd => [
                4, dialect, zstdChecksum],
            _ => []
        };
        // Rejects caller-supplied values too, such as dialect 3 or a bzip2 block size of 0.
        Validate(profile, features);
        return features;
    }

    public static void Validate(ArchiveWriteProfile profile, ReadOnlySpan<byte> features)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Every case checks the length first and the non-TAR case is false, so reading features[1]
        // never goes out of range. For TarGzip at level 0, any flag byte of 0, 2 or 4 is accepted;
        // any other level needs the exact Flags value, so level 1 needs 4. A level outside 0 to 3
        // throws from Flags.
        bool valid = profile.Format switch
        {
            ArchiveWriteFormat.Tar => features.Length == 2
                                      && features[0] == 1,
            ArchiveWriteFormat.TarGzip => features.Length == 4
                                          && features[0] == 2
                                          && features[3] is 0 or 2 or 4
                                          && (profile.CompressionLevel == 0
                                              || features[3] == Flags(profile.CompressionLevel)),
            // Block size 1..9.
            ArchiveWriteFormat.TarBzip2 => features.Length == 3
                                           && features[0] == 3
                                           && features[2] is >= 1 and <= 9,
            // Content-checksum flag off or on.
            ArchiveWriteFormat.TarZstd => features.Length == 3
                                          && features[0] == 4
                                          && features[2] is 0 or 1,
            _ => false
        } && features[1] is 1 or 2;
        if (!valid)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "The TAR dialect or compression wrapper cannot be preserved by this profile.");
        }
    }

    /// <summary>
    /// Maps a compression level to the gzip extra-flags byte:
    /// 0 and 2 give 0, 1 gives 4, 3 gives 2.
    /// </summary>
    public static byte Flags(int level) => level switch
    {
        0 or 2 => 0,
        1 => 4,
        3 => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    /// <summary>
    /// Inverts Flags on byte values: Flags(3) gives 2, which gives SmallestSize. Levels 0 and 2
    /// both map to 0, which gives Optimal.
    /// </summary>
    public static System.IO.Compression.CompressionLevel Level(byte flags) => flags switch
    {
        0 => System.IO.Compression.CompressionLevel.Optimal,
        4 => System.IO.Compression.CompressionLevel.Fastest,
        2 => System.IO.Compression.CompressionLevel.SmallestSize,
        _ => throw new ArgumentOutOfRangeException(nameof(flags))
    };
}
