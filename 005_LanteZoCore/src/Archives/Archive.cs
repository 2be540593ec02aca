/*
 * Defines the validated request types and resource limits for writing archives.
 * ArchiveWriteProfile, ArchiveMemberKey and ArchiveManifestMember check their arguments in their
 * constructors and throw ArchiveWriteException with a reason code, so an instance that exists has
 * passed those checks. ArchiveWritePolicy holds the shared size caps and the name and digest
 * checks those constructors call. ArchiveWriteBudget adds running totals against the same caps and
 * refuses any addition that would pass them. ArchiveWorkflowSelection bundles captured inputs with
 * a transform plan and owns the inputs' disposal.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Archives;

/// <summary>
/// Carries one selection result: the captured inputs, the transform plan, the set of committed
/// input indices, the skipped-name count and whether anything changed. Disposing it disposes the
/// captured inputs, so whoever holds the selection owns their lifetime.
/// </summary>
internal sealed class ArchiveWorkflowSelection(
    ArchiveCapturedInputs inputs,
    ArchiveContainerTransformPlan plan,
    IReadOnlySet<int> committedInputs,
    int skippedNames,
    bool hasChanges) : IDisposable
{
    internal ArchiveCapturedInputs Inputs { get; } = inputs;
    internal ArchiveContainerTransformPlan Plan { get; } = plan;
    internal IReadOnlySet<int> CommittedInputs { get; } = committedInputs;
    internal int SkippedNames { get; } = skippedNames;
    internal bool HasChanges { get; } = hasChanges;
    /// <summary>
    /// Only Inputs is disposed; the plan and the committed set are left as they are.
    /// </summary>
    public void Dispose() => Inputs.Dispose();
}

/// <summary>A failure that does not change the current archive definition.</summary>
public sealed class ArchiveWriteException : IOException
{
    public ArchiveWriteReason Reason { get; }
    /// <summary>
    /// Set only by PasswordRequired, so internal callers can tell that case apart from other
    /// UnsupportedFeature failures.
    /// </summary>
    internal bool RequiresPassword { get; private init; }

    public ArchiveWriteException(ArchiveWriteReason reason, string message)
        : base(message) => Reason = reason;

    public ArchiveWriteException(ArchiveWriteReason reason, string message, Exception innerException)
        : base(message, innerException) => Reason = reason;

    internal static ArchiveWriteException PasswordRequired() => new(
        ArchiveWriteReason.UnsupportedFeature,
        "The archive needs its existing password before its complete contents can be checked.")
    { RequiresPassword = true };

    /// <summary>
    /// Turns the observed encryption mode into its own reason value so callers learn which
    /// protection was found. A mode outside the three known values throws
    /// ArgumentOutOfRangeException instead of producing an exception object.
    /// </summary>
    internal static ArchiveWriteException ProtectionMismatch(ArchiveEncryptionMode mode) => new(
        mode switch
        {
            ArchiveEncryptionMode.None => ArchiveWriteReason.ProtectionModeNone,
            ArchiveEncryptionMode.Data => ArchiveWriteReason.ProtectionModeData,
            ArchiveEncryptionMode.DataAndNames => ArchiveWriteReason.ProtectionModeDataAndNames,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        },
        "The observed archive protection differs from the requested profile.");
}

/// <summary>Versioned archive-writing settings, without any derived secret.</summary>
public sealed record ArchiveWriteProfile
{
    public ArchiveWriteFormat Format { get; }
    public int Version { get; }
    public int CompressionLevel { get; }
    public int DictionaryBytes { get; }
    public ArchiveSevenZipOptions? SevenZip { get; }
    public ArchiveRar5Options? Rar5 { get; }
    public ArchiveEncryptionOptions Encryption { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ArchiveCabOptions? Cab { get; }

    public ArchiveWriteProfile(
        ArchiveWriteFormat format,
        int version = 1,
        int compressionLevel = 0,
        int dictionaryBytes = 8 * 1024 * 1024,
        ArchiveSevenZipOptions? sevenZip = null,
        ArchiveRar5Options? rar5 = null,
        ArchiveEncryptionOptions? encryption = null,
        ArchiveCabOptions? cab = null)
    {
        // A null encryption argument becomes None so the equality checks below always compare
        // against a value.
        encryption ??= ArchiveEncryptionOptions.None;
        if (!Enum.IsDefined(format) || version is not (1 or 2))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "This archive writing profile is not supported.");
        // Version 2 needs the options object of the chosen format and forbids the other formats'
        // options; each branch also checks level and dictionary.
        if (version == 2)
        {
            // SevenZip accepts levels 0–3, allows Copy only at level 0, and needs a power-of-two
            // dictionary from 1 MiB to 16 MiB, which must be exactly 8 MiB unless the codec is
            // Bzip2 or Deflate. Deflate with 4 MiB passes, Lzma2 with 4 MiB fails. Rar5 accepts
            // levels 0–5 and a dictionary of exactly 128 KiB. Cab forbids encryption, and its
            // method fixes the level and the dictionary.
            bool valid = format switch
            {
                ArchiveWriteFormat.SevenZip => cab is null && sevenZip is not null && rar5 is null &&
                    compressionLevel is >= 0 and <= 3 &&
                    (sevenZip.Codec != ArchiveSevenZipCodec.Copy || compressionLevel == 0) &&
                    dictionaryBytes is >= 1048576 and <= 16777216 &&
                    System.Numerics.BitOperations.IsPow2((uint)dictionaryBytes) &&
                    (sevenZip.Codec is ArchiveSevenZipCodec.Bzip2 or ArchiveSevenZipCodec.Deflate ||
                    dictionaryBytes == 8388608),
                ArchiveWriteFormat.Rar5 => cab is null && rar5 is not null && sevenZip is null &&
                    compressionLevel is >= 0 and <= 5 && dictionaryBytes == 131072,
                ArchiveWriteFormat.Cab => cab is not null && sevenZip is null && rar5 is null &&
                    encryption == ArchiveEncryptionOptions.None && cab.Method switch
                    {
                        ArchiveCabMethod.Stored => compressionLevel == 0 && dictionaryBytes == 0,
                        ArchiveCabMethod.Mszip => compressionLevel is >= 1 and <= 3 && dictionaryBytes == 0,
                        ArchiveCabMethod.Lzx => compressionLevel is >= 2 and <= 3 &&
                            dictionaryBytes is >= 32768 and <= 2097152 && System.Numerics.BitOperations.IsPow2((uint)dictionaryBytes),
                        ArchiveCabMethod.Preserve => compressionLevel == 3 && dictionaryBytes == 0,
                        _ => false,
                    },
                _ => false,
            };
            // A rejected version 2 combination is reported through
            // ArchiveEncryptionOptions.Invalid, not through the message used for bad version 1
            // levels.
            if (!valid) throw ArchiveEncryptionOptions.Invalid();
            Format = format;
            Version = 2;
            CompressionLevel = compressionLevel;
            DictionaryBytes = dictionaryBytes;
            SevenZip = sevenZip;
            Rar5 = rar5;
            Encryption = encryption;
            Cab = cab;
            return;
        }
        // Version 1 carries no format-specific options and no encryption, and does not accept
        // SevenZip or Rar5.
        if (format is ArchiveWriteFormat.SevenZip or ArchiveWriteFormat.Rar5 || sevenZip is not null || rar5 is not null || cab is not null || encryption != ArchiveEncryptionOptions.None)
            throw ArchiveEncryptionOptions.Invalid();
        // Zip, TarGzip, Gzip, TarZstd and Zstd accept levels 0–3; every other format reaching this
        // point accepts only level 0.
        bool validLevel = format switch
        {
            ArchiveWriteFormat.Zip or ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.Gzip => compressionLevel is >= 0 and <= 3,
            ArchiveWriteFormat.TarZstd or ArchiveWriteFormat.Zstd => compressionLevel is >= 0 and <= 3,
            ArchiveWriteFormat.SevenZip => compressionLevel is >= 0 and <= 2,
            _ => compressionLevel == 0,
        };
        // Outside SevenZip the dictionary must be exactly 8 MiB, the constructor default, so a
        // version 1 caller cannot change it.
        if (!validLevel || dictionaryBytes is < 1024 * 1024 or > 16 * 1024 * 1024 ||
            (format != ArchiveWriteFormat.SevenZip && dictionaryBytes != 8 * 1024 * 1024))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "These compression options are not supported for this format.");
        Format = format;
        Version = version;
        CompressionLevel = compressionLevel;
        DictionaryBytes = dictionaryBytes;
        // Version 1 stores no encryption and leaves SevenZip, Rar5 and Cab null.
        Encryption = ArchiveEncryptionOptions.None;
    }

    /// <summary>
    /// Builds a version 2 SevenZip profile. Without options it uses Lzma2 with no filter and Lzma2
    /// header compression; the default level 0 and 8 MiB dictionary satisfy the SevenZip rules for
    /// that codec.
    /// </summary>
    public static ArchiveWriteProfile ForSevenZip(
        ArchiveSevenZipOptions? options = null,
        int compressionLevel = 0,
        int dictionaryBytes = 8 * 1024 * 1024,
        ArchiveEncryptionOptions? encryption = null) => new(
            ArchiveWriteFormat.SevenZip, 2, compressionLevel, dictionaryBytes,
            options ?? new(ArchiveSevenZipCodec.Lzma2, ArchiveSevenZipFilter.None, 0, 0, 1, ArchiveSevenZipHeaderCompression.Lzma2),
            encryption: encryption);

    /// <summary>
    /// The compression enum's integer value becomes the level, so it must fall in 0–5. The
    /// dictionary is fixed at 128 KiB because the constructor accepts nothing else for Rar5.
    /// </summary>
    public static ArchiveWriteProfile ForRar5(
        ArchiveRar5Compression compression = ArchiveRar5Compression.Normal,
        ArchiveEncryptionOptions? encryption = null) => new(
            ArchiveWriteFormat.Rar5, 2, (int)compression, 128 * 1024, rar5: new(0),
            encryption: encryption);

    /// <summary>
    /// Converts a window exponent into a dictionary size. Lzx needs exponents 15–21, so 15 gives
    /// 32,768 and 21 gives 2,097,152, matching the Lzx range; other methods need exponent 0 and get
    /// a dictionary of 0. The default level 2 fits Mszip, while Stored needs level 0 and Preserve
    /// needs level 3, so those callers must pass the level.
    /// </summary>
    public static ArchiveWriteProfile ForCab(
        ArchiveCabMethod method = ArchiveCabMethod.Mszip,
        int windowExponent = 0,
        int level = 2) => new(
            ArchiveWriteFormat.Cab,
            2,
            level,
            method == ArchiveCabMethod.Lzx
                ? (windowExponent is >= 15 and <= 21 ? 1 << windowExponent : throw ArchiveEncryptionOptions.Invalid())
                : windowExponent == 0 ? 0 : throw ArchiveEncryptionOptions.Invalid(),
            cab: new(method));
}

/// <summary>Stable identity for one observed member.</summary>
public sealed record ArchiveMemberKey
{
    public string CatalogRevision { get; }
    public string RawPath { get; }
    public ArchiveMemberType Type { get; }
    public int Occurrence { get; }

    /// <summary>
    /// Record equality compares all four values, so two keys match only when revision, path, type
    /// and occurrence all agree.
    /// </summary>
    public ArchiveMemberKey(string catalogRevision, string rawPath, ArchiveMemberType type, int occurrence)
    {
        // The revision must be a 64-character uppercase hexadecimal digest, the same check used
        // for manifest hashes.
        ArchiveWritePolicy.ValidateDigest(catalogRevision);
        // The unsigned cast rejects negative occurrences.
        if (!Enum.IsDefined(type) || (uint)occurrence >= ArchiveWritePolicy.MaxMembers)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The archive member identity is invalid.");
        // The type is passed along because directory names may end with a slash.
        ArchiveWritePolicy.ValidateName(rawPath, type);
        CatalogRevision = catalogRevision;
        RawPath = rawPath;
        Type = type;
        Occurrence = occurrence;
    }
}

public static class ArchiveWritePolicy
{
    /// <summary>
    /// Encodes without a byte-order mark. throwOnInvalidBytes makes an unpaired surrogate throw
    /// during encoding, which ValidateName reports as a name error.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public const int MaxPasswordEncodedBytes = 1024;
    public const int MaxMembers = 100_000;
    public const int MaxNameChars = 32_000;
    /// <summary>
    /// 32,000 characters at four bytes each gives a 128,000-byte cap on an encoded name.
    /// </summary>
    public const int MaxNameBytes = MaxNameChars * 4;
    public const int MaxRar5NameBytes = 65_536;
    public const long MaxRetainedNameChars = 67_108_864;
    public const int MaxEntryMetadataBytes = 1024 * 1024;
    public const long MaxMetadataBytes = 128 * 1024 * 1024;
    public const long MaxRetainedHeapBytes = 512 * 1024 * 1024;
    public const int MaxPaxPairsPerEntry = 1024;
    public const int MaxPaxPairs = 1_000_000;
    public const long MaxPayloadBytes = 8L * 1024 * 1024 * 1024;
    public const long MaxLogicalBytes = 64L * 1024 * 1024 * 1024;
    public const long MaxPhysicalBytes = 80L * 1024 * 1024 * 1024;
    public const int MaxControlFrameBytes = 1024 * 1024;
    public const int MaxDataFrameBytes = 64 * 1024;
    public const int MaxInputLeases = 16;
    public const long MaxWorkerMemoryBytes = 1024L * 1024 * 1024;
    public const int MaxZstdWindowBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Equals MaximumControlBytes plus MaximumCopyBytes: 128 MiB of metadata plus 640 GiB of
    /// content.
    /// </summary>
    public const long MaxWorkerWireBytes = MaxMetadataBytes + (640L * 1024 * 1024 * 1024);
    /// <summary>The content bytes one worker conversation may copy: 640 GiB.</summary>
    public const long MaximumCopyBytes = 640L * 1024 * 1024 * 1024;
    /// <summary>The control and metadata bytes one worker conversation may carry: 128 MiB.</summary>
    public const long MaximumControlBytes = MaxMetadataBytes;

    /// <summary>
    /// Lowercase hex, other lengths and null all fail; only the digits 0–9 and A–F are accepted.
    /// </summary>
    public static void ValidateDigest(string? digest)
    {
        if (digest is null || digest.Length != 64 || digest.Any(static c => c is not (>= '0' and <= '9') and not (>= 'A' and <= 'F')))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "An archive revision digest is invalid.");
    }

    public static void ValidateName(string? name, ArchiveMemberType type = ArchiveMemberType.File)
    {
        if (name is null || name.Length == 0 || name.Length > MaxNameChars)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "An archive member name is empty or too long.");
        // One trailing slash is stripped from a directory name, so "docs/" is checked as "docs"; a
        // file name keeps any trailing slash and goes to ArchivePaths.Problem as is.
        string toValidate = type == ArchiveMemberType.Directory && name.EndsWith('/') ? name[..^1] : name;
        string? problem = ArchivePaths.Problem(toValidate);
        if (problem is not null)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, problem);
        // Each slash-separated component is held to Windows naming rules: no trailing dot or space
        // and no control characters.
        foreach (string component in toValidate.Split('/'))
        {
            if (component.EndsWith('.') || component.EndsWith(' ') || component.Any(char.IsControl))
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "An archive name contains a control character or ends with a dot or space.");
            var stem = component.AsSpan();
            // Only the part before the first dot is compared, so "con.txt" and "Nul.tar.gz" are
            // rejected. COM and LPT are reserved when followed by a digit 1–9 or a superscript
            // one, two or three.
            int dot = stem.IndexOf('.');
            if (dot >= 0) stem = stem[..dot];
            bool reserved = stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                (stem.Length == 4 && (stem[..3].Equals("COM", StringComparison.OrdinalIgnoreCase) ||
                    stem[..3].Equals("LPT", StringComparison.OrdinalIgnoreCase)) &&
                    stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9');
            if (reserved)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "An archive name uses a reserved device name.");
        }
        try
        {
            // An over-long encoding is raised as EncoderFallbackException so it shares the catch
            // with the strict encoder's failure on unpaired surrogates. The full name is measured
            // here, not the trimmed one.
            if (Utf8.GetByteCount(name) > MaxNameBytes) throw new EncoderFallbackException();
        }
        catch (EncoderFallbackException)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "An archive name cannot be represented exactly as UTF-8.");
        }
    }
}

/// <summary>Checked cumulative limits for catalog, metadata, and worker data.</summary>
public sealed class ArchiveWriteBudget
{
    /// <summary>
    /// The heap cap is set per instance; the internal constructor can lower it below the policy
    /// maximum.
    /// </summary>
    private readonly long maxRetainedHeapBytes;

    public ArchiveWriteBudget() : this(ArchiveWritePolicy.MaxRetainedHeapBytes)
    {
    }

    internal ArchiveWriteBudget(long maxRetainedHeapBytes)
    {
        // Accepts 0 up to MaxRetainedHeapBytes; anything outside that range throws before the
        // budget exists.
        this.maxRetainedHeapBytes = maxRetainedHeapBytes < 0 || maxRetainedHeapBytes > ArchiveWritePolicy.MaxRetainedHeapBytes
            ? throw new ArgumentOutOfRangeException(nameof(maxRetainedHeapBytes)) : maxRetainedHeapBytes;
    }

    public long LogicalBytes { get; private set; }
    public long MetadataBytes { get; private set; }
    public long RetainedHeapBytes { get; private set; }
    public long NameChars { get; private set; }
    public int Members { get; private set; }
    public int PaxPairs { get; private set; }

    /// <summary>
    /// Each Add method reserves before it increments, so a call that throws leaves every counter
    /// unchanged.
    /// </summary>
    public void AddMember()
    {
        Reserve(Members, 1, ArchiveWritePolicy.MaxMembers);
        Members++;
    }

    public void AddLogicalBytes(long bytes)
    {
        Reserve(LogicalBytes, bytes, ArchiveWritePolicy.MaxLogicalBytes);
        LogicalBytes += bytes;
    }

    public void AddNameChars(long utf16Chars)
    {
        Reserve(NameChars, utf16Chars, ArchiveWritePolicy.MaxRetainedNameChars);
        NameChars += utf16Chars;
    }

    /// <summary>
    /// Per-entry caps come first: 1 MiB of encoded metadata and 1,024 pax pairs. All three
    /// cumulative reserves run before any increment, so a failure on pairs also leaves the byte
    /// totals untouched. Negative amounts pass the per-entry check but Reserve rejects them.
    /// </summary>
    public void AddMetadata(long encodedBytes, long retainedHeapBytes, int pairs = 0)
    {
        if (encodedBytes > ArchiveWritePolicy.MaxEntryMetadataBytes ||
            pairs > ArchiveWritePolicy.MaxPaxPairsPerEntry)
            throw Limit();
        Reserve(MetadataBytes, encodedBytes, ArchiveWritePolicy.MaxMetadataBytes);
        Reserve(RetainedHeapBytes, retainedHeapBytes, maxRetainedHeapBytes);
        Reserve(PaxPairs, pairs, ArchiveWritePolicy.MaxPaxPairs);
        MetadataBytes += encodedBytes;
        RetainedHeapBytes += retainedHeapBytes;
        PaxPairs += pairs;
    }

    /// <summary>
    /// Skips the per-entry caps, so a combined block larger than 1 MiB is counted only against the
    /// cumulative totals.
    /// </summary>
    internal void AddAggregateMetadata(long encodedBytes, long retainedHeapBytes)
    {
        Reserve(MetadataBytes, encodedBytes, ArchiveWritePolicy.MaxMetadataBytes);
        Reserve(RetainedHeapBytes, retainedHeapBytes, maxRetainedHeapBytes);
        MetadataBytes += encodedBytes;
        RetainedHeapBytes += retainedHeapBytes;
    }

    /// <summary>
    /// Charges metadata, heap and name characters for captured inputs; all three must fit before
    /// any total changes.
    /// </summary>
    internal void RetainCapturedInputs(ArchiveCapturedInputCost cost)
    {
        Reserve(MetadataBytes, cost.MetadataBytes, ArchiveWritePolicy.MaxMetadataBytes);
        Reserve(RetainedHeapBytes, cost.HeapBytes, maxRetainedHeapBytes);
        Reserve(NameChars, cost.NameChars, ArchiveWritePolicy.MaxRetainedNameChars);
        MetadataBytes += cost.MetadataBytes;
        RetainedHeapBytes += cost.HeapBytes;
        NameChars += cost.NameChars;
    }

    /// <summary>
    /// Comparing amount with maximum minus used avoids overflowing the sum. With 60 GiB used, 5 GiB
    /// requested and a 64 GiB maximum, 5 is greater than 4, so it throws. The default maximum is
    /// the logical-byte cap.
    /// </summary>
    internal static void Reserve(long used, long amount, long maximum = ArchiveWritePolicy.MaxLogicalBytes)
    {
        if (used < 0 || amount < 0 || used > maximum || amount > maximum - used)
            throw Limit();
    }

    /// <summary>
    /// The message tells the user that only writing is blocked; browsing and extracting are
    /// unaffected.
    /// </summary>
    internal static ArchiveWriteException Limit() => new(ArchiveWriteReason.BudgetExceeded,
        "This archive exceeds the current writing resource limits. It can still be browsed or extracted.");
}

/// <summary>The trusted, streaming unit used after the Finder has committed a target.</summary>
public sealed class ArchiveManifestMember
{
    /// <summary>
    /// Holds a private copy of the metadata; Metadata exposes it as a read-only span, so callers
    /// cannot change what was validated.
    /// </summary>
    private readonly byte[] _metadata;
    public string Name { get; }
    public ArchiveMemberType Type { get; }
    public int Occurrence { get; }
    public long Length { get; }
    public string Sha256 { get; }
    public ReadOnlySpan<byte> Metadata => _metadata;

    public ArchiveManifestMember(string name, ArchiveMemberType type, int occurrence, long length, string sha256, ReadOnlySpan<byte> metadata)
    {
        ArchiveWritePolicy.ValidateName(name, type);
        ArchiveWritePolicy.ValidateDigest(sha256);
        // The unsigned casts reject negative occurrences and lengths. Directories must have length
        // 0, and a zero-length member must carry the SHA-256 of empty input.
        if (!Enum.IsDefined(type) || (uint)occurrence >= ArchiveWritePolicy.MaxMembers ||
            (ulong)length > ArchiveWritePolicy.MaxPayloadBytes ||
            (type == ArchiveMemberType.Directory && length != 0) ||
            metadata.Length > ArchiveWritePolicy.MaxEntryMetadataBytes ||
            (length == 0 && sha256 != "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855"))
            throw Invalid();
        Name = name;
        Type = type;
        Occurrence = occurrence;
        Length = length;
        Sha256 = sha256;
        // Copies the bytes, so the caller's buffer can be reused once the constructor returns.
        _metadata = metadata.ToArray();
    }

    internal static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidRequest,
        "The archive manifest is invalid.");
}
