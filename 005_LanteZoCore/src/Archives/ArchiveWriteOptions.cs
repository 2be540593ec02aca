/*
 * Validates write options for encryption, seven-zip, RAR5 and cabinet in their constructors. Any
 * disallowed value or combination throws the shared invalid-request exception from
 * ArchiveEncryptionOptions.Invalid. Properties are get-only and are assigned only after the checks
 * pass, so every constructed instance holds an accepted set of values.
 */
namespace LanteZo.Core.Archives;

public sealed record ArchiveEncryptionOptions
{
    public ArchiveEncryptionMode Mode { get; }

    public int CountPower { get; }

    public ArchiveEncryptionOptions(
        ArchiveEncryptionMode mode,
        int countPower = 19)
    {
        // None requires a count power of exactly 0, and every other defined mode requires 19 to
        // 24. Because the parameter defaults to 19, None must be given 0 explicitly, as the None
        // instance below does.
        var none = mode == ArchiveEncryptionMode.None;
        if (!Enum.IsDefined(mode) || (none
                ? countPower != 0
                : countPower is < 19 or > 24))
            throw Invalid();
        Mode = mode;
        CountPower = countPower;
    }

    internal static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.InvalidRequest,
        "These archive options are invalid, unsupported or have no effect in the selected profile.");

    public static ArchiveEncryptionOptions None { get; } =
        new(ArchiveEncryptionMode.None, 0);
}

/// <summary>
/// Typed, stateless configuration for one seven-zip member stack. Supplying a
/// delta distance without <see cref="ArchiveSevenZipFilter.Delta"/> is invalid
/// rather than ignored.
/// </summary>
public sealed record ArchiveSevenZipOptions
{
    public ArchiveSevenZipCodec Codec { get; }
    public ArchiveSevenZipFilter Filter { get; }
    public int ModelOrder { get; }
    public int ModelMemoryBytes { get; }
    public int DeltaDistance { get; }

    public ArchiveSevenZipHeaderCompression HeaderCompression { get; }

    public ArchiveSevenZipOptions(
        ArchiveSevenZipCodec codec = ArchiveSevenZipCodec.Lzma2,
        ArchiveSevenZipFilter filter = ArchiveSevenZipFilter.None,
        int modelOrder = 0,
        int modelMemoryBytes = 0,
        int deltaDistance = 1,
        ArchiveSevenZipHeaderCompression headerCompression =
            ArchiveSevenZipHeaderCompression.Lzma2)
    {
        // Because && binds tighter than ||, a delta distance other than 1 is rejected only when
        // the filter is not Delta. Ppmd7 needs model order and memory both zero or both nonzero,
        // and every other codec needs both to be zero.
        var invalid = !Enum.IsDefined(codec) || !Enum.IsDefined(filter) ||
            !Enum.IsDefined(headerCompression) ||
            deltaDistance is < 1 or > 256 ||
            filter != ArchiveSevenZipFilter.Delta && deltaDistance != 1 ||
            (codec == ArchiveSevenZipCodec.Ppmd7
                ? (modelOrder == 0) != (modelMemoryBytes == 0)
                : modelOrder != 0 || modelMemoryBytes != 0);
        // The ranges are checked only when an order is set, and by then the earlier rule
        // guarantees memory is also nonzero. For example, Ppmd7 with order 6 and 16 MiB passes,
        // while order 6 with 1024 bytes fails.
        if (!invalid && modelOrder != 0 &&
            (modelOrder is < 2 or > 64 ||
             modelMemoryBytes is < 2048 or > 33_554_432))
            invalid = true;
        if (invalid)
            throw ArchiveEncryptionOptions.Invalid();
        Codec = codec;
        Filter = filter;
        ModelOrder = modelOrder;
        ModelMemoryBytes = modelMemoryBytes;
        DeltaDistance = deltaDistance;
        HeaderCompression = headerCompression;
    }
}

/// <summary>Exact RAR5 algorithm selection; other versions are not represented.</summary>
public sealed record ArchiveRar5Options
{
    public int AlgorithmVersion { get; }

    public ArchiveRar5Options(int algorithmVersion = 0)
    {
        // Zero is the only accepted value.
        if (algorithmVersion != 0)
            throw ArchiveEncryptionOptions.Invalid();
        AlgorithmVersion = algorithmVersion;
    }
}

/// <summary>Exact cabinet coder selection.</summary>
public sealed record ArchiveCabOptions
{
    public ArchiveCabMethod Method { get; }

    public ArchiveCabOptions(ArchiveCabMethod method)
    {
        // Any defined method is accepted.
        if (!Enum.IsDefined(method))
            throw ArchiveEncryptionOptions.Invalid();
        Method = method;
    }
}
