/*
 * Turns a version-2 archive write profile into the encoder settings each format needs: 7z codec
 * and filter options, 7z header mode, the RAR5 compression level, and 7z or RAR5 encryption
 * sessions. Every method first checks that the profile is version 2 and has the expected format.
 * Any value with no mapping throws the same InvalidRequest exception.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class ArchiveWriterProfileAdapter
{
    /// <summary>
    /// Maps the codec and filter enums one to one, then lets the encoder validate the combined
    /// options before returning them.
    /// </summary>
    internal static SevenZipCodecOptions SevenZip(ArchiveWriteProfile profile)
    {
        Require(profile, ArchiveWriteFormat.SevenZip);
        var options = profile.SevenZip;
        var codec = options.Codec switch
        {
            ArchiveSevenZipCodec.Copy => SevenZipCodec.Copy,
            ArchiveSevenZipCodec.Lzma => SevenZipCodec.Lzma,
            ArchiveSevenZipCodec.Lzma2 => SevenZipCodec.Lzma2,
            ArchiveSevenZipCodec.Bzip2 => SevenZipCodec.Bzip2,
            ArchiveSevenZipCodec.Deflate => SevenZipCodec.Deflate,
            ArchiveSevenZipCodec.Zstandard => SevenZipCodec.Zstandard,
            ArchiveSevenZipCodec.Ppmd7 => SevenZipCodec.Ppmd7,
            _ => throw Invalid()
        };
        var filter = options.Filter switch
        {
            ArchiveSevenZipFilter.None => SevenZipFilter.None,
            ArchiveSevenZipFilter.Delta => SevenZipFilter.Delta,
            ArchiveSevenZipFilter.X86 => SevenZipFilter.X86,
            ArchiveSevenZipFilter.Arm => SevenZipFilter.Arm,
            ArchiveSevenZipFilter.ArmThumb => SevenZipFilter.ArmThumb,
            ArchiveSevenZipFilter.Arm64 => SevenZipFilter.Arm64,
            ArchiveSevenZipFilter.Ppc => SevenZipFilter.Ppc,
            ArchiveSevenZipFilter.Ia64 => SevenZipFilter.Ia64,
            ArchiveSevenZipFilter.Sparc => SevenZipFilter.Sparc,
            ArchiveSevenZipFilter.RiscV => SevenZipFilter.RiscV,
            ArchiveSevenZipFilter.Swap2 => SevenZipFilter.Swap2,
            ArchiveSevenZipFilter.Swap4 => SevenZipFilter.Swap4,
            ArchiveSevenZipFilter.Bcj2 => SevenZipFilter.Bcj2,
            _ => throw Invalid()
        };
        var codecOptions = new SevenZipCodecOptions(
            codec, profile.CompressionLevel, profile.DictionaryBytes,
            options.ModelOrder, options.ModelMemoryBytes, filter, options.DeltaDistance);
        // Maps enum values first and then validates the combined options, so checks that span
        // several settings run only on a fully built value.
        SevenZipCodecEncoder.Validate(codecOptions);
        return codecOptions;
    }

    internal static SevenZipHeaderMode SevenZipHeader(ArchiveWriteProfile profile)
    {
        Require(profile, ArchiveWriteFormat.SevenZip);
        return profile.SevenZip.HeaderCompression switch
        {
            ArchiveSevenZipHeaderCompression.Raw => SevenZipHeaderMode.Raw,
            ArchiveSevenZipHeaderCompression.Lzma2 => SevenZipHeaderMode.Lzma2,
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// Only levels 0 through 5 are accepted. For example, level 3 gives Normal, and 6 or any
    /// negative level throws.
    /// </summary>
    internal static Rar5Compression Rar5(ArchiveWriteProfile profile)
    {
        Require(profile, ArchiveWriteFormat.Rar5);
        return profile.CompressionLevel switch
        {
            0 => Rar5Compression.Store,
            1 => Rar5Compression.Fastest,
            2 => Rar5Compression.Fast,
            3 => Rar5Compression.Normal,
            4 => Rar5Compression.Good,
            5 => Rar5Compression.Best,
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// A grant must be present exactly when encryption is on: None with a grant throws, and any
    /// other mode without a grant throws. Names are encrypted only for PasswordAndEncryptNames.
    /// </summary>
    internal static SevenZipEncryptionSession? SevenZipEncryption(
        ArchiveWriteProfile profile, ArchiveWorkerSecretGrant? grant, ArchiveCryptoWorkBudget budget,
        CancellationToken ct)
    {
        try
        {
            Require(profile, ArchiveWriteFormat.SevenZip);
            ArgumentNullException.ThrowIfNull(budget);
            ct.ThrowIfCancellationRequested();
            return profile.Encryption.Mode == ArchiveEncryptionMode.None
                ? grant is null ? null : throw Invalid()
                : grant is null
                    ? throw Invalid()
                    : grant.UseOnce(password => new SevenZipEncryptionSession(
                        password, profile.Encryption.Mode == ArchiveEncryptionMode.PasswordAndEncryptNames,
                        budget, ct, profile.Encryption.CountPower));
        }
        finally
        {
            // The grant is disposed on every path, including when Require or the budget check
            // throws, so callers give up the grant once they call this method.
            grant?.Dispose();
        }
    }

    /// <summary>
    /// Follows the same grant rules as SevenZipEncryption, but builds a RAR5 session.
    /// </summary>
    internal static Rar5EncryptionSession? Rar5Encryption(
        ArchiveWriteProfile profile, ArchiveWorkerSecretGrant? grant, ArchiveCryptoWorkBudget budget,
        CancellationToken ct)
    {
        try
        {
            Require(profile, ArchiveWriteFormat.Rar5);
            ArgumentNullException.ThrowIfNull(budget);
            ct.ThrowIfCancellationRequested();
            return profile.Encryption.Mode == ArchiveEncryptionMode.None
                ? grant is null ? null : throw Invalid()
                : grant is null
                    ? throw Invalid()
                    : grant.UseOnce(password => new Rar5EncryptionSession(
                        password, profile.Encryption.Mode == ArchiveEncryptionMode.PasswordAndEncryptNames,
                        budget, ct, profile.Encryption.CountPower));
        }
        finally
        {
            // As with 7z, the grant is disposed even when validation fails, before any password is
            // used.
            grant?.Dispose();
        }
    }

    private static void Require(ArchiveWriteProfile profile, ArchiveWriteFormat format)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A profile of any other version is rejected even when its format matches.
        if (profile.Version != 2 || profile.Format != format)
        {
            throw Invalid();
        }
    }

    private static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.InvalidRequest,
        "The encoder intent or password grant does not match this format and password mode.");
}
