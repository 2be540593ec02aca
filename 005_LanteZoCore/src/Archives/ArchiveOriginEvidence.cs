/*
 * Value records that describe origin evidence: its scope, one record per source, and the length
 * and digest of the evidence file. Each constructor validates its arguments and throws
 * ArchiveWriteException before assigning any field, and the readonly fields are set only once.
 * Publication builds a scope and an info when it re-reviews the evidence file.
 */
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

public sealed record ArchiveOriginEvidenceScope
{
    private readonly Guid nonce;

    private readonly ArchiveWriteProfile profile;

    private readonly ArchiveOriginOperation operation;

    private readonly int sources;

    public Guid Nonce => nonce;

    public ArchiveWriteProfile Profile => profile;

    public ArchiveOriginOperation Operation => operation;

    public int Sources => sources;

    public ArchiveOriginEvidenceScope(Guid nonce, ArchiveWriteProfile profile, ArchiveOriginOperation operation, int sources)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Update needs at least one source. Example: Update accepts 1 to 100001 sources, while
        // CreateFromFile accepts 0 to 100000.
        int minimum = operation is ArchiveOriginOperation.Update ? 1 : 0;
        int maximum = 100000 + minimum;
        // An empty GUID nonce is rejected, and so is an operation outside the enum.
        if (nonce == Guid.Empty || !Enum.IsDefined(operation) || sources < minimum || sources > maximum)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The archive origin-evidence scope is invalid.");
        }

        this.nonce = nonce;
        this.profile = profile;
        this.operation = operation;
        this.sources = sources;
    }
}

public sealed record ArchiveOriginEvidenceRecord
{
    private readonly ArchiveOriginSourceKind kind;

    private readonly ArchiveObjectVersion source;

    private readonly ArchiveOriginSnapshot origin;

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and the comparison below is ordinal, so a
    /// directory digest written in lowercase is rejected.
    /// </summary>
    internal static readonly string EmptySha256 =
        Convert.ToHexString(SHA256.HashData(default(ReadOnlySpan<byte>)));

    public ArchiveOriginSourceKind Kind => kind;
    public ArchiveObjectVersion Source => source;
    public ArchiveOriginSnapshot Origin => origin;

    public ArchiveOriginEvidenceRecord(ArchiveOriginSourceKind kind, ArchiveObjectVersion source, ArchiveOriginSnapshot origin)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(origin);
        if (!Enum.IsDefined(kind)
            || (kind is ArchiveOriginSourceKind.Directory
                && (source.Length != 0 || source.Sha256 != EmptySha256)))
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                "The archive origin source kind or directory content version is invalid.");
        }
        // File sources above 8 GiB (8,589,934,592 bytes) fail through ArchiveWriteBudget.Limit
        // rather than as an invalid request.
        if (kind is ArchiveOriginSourceKind.File && source.Length > 8L * 1024 * 1024 * 1024)
        {
            throw ArchiveWriteBudget.Limit();
        }

        this.kind = kind;
        this.source = source;
        this.origin = origin;
    }
}

public sealed record ArchiveOriginEvidenceInfo
{
    private readonly long length;

    private readonly string sha256;

    public long Length => length;
    public string Sha256 => sha256;

    public ArchiveOriginEvidenceInfo(long length, string sha256)
    {
        // Accepts lengths from 52 bytes to 128 MiB inclusive.
        if (length is < 52 or > 128L * 1024 * 1024)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The archive origin-evidence length is invalid.");
        }
        // The digest format is checked before either field is assigned.
        ArchiveWritePolicy.ValidateDigest(sha256);
        this.length = length;
        this.sha256 = sha256;
    }
}
