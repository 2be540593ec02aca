/*
 * Defines the contracts for storage review evidence: status and snapshot records, a naming scheme
 * for report and acknowledgment artifacts, and abstract owners that list, open, create, publish
 * and delete those artifacts next to a journal. TryParse reads back the association, kind and
 * nonce from names built by Temporary and Published. Review evidence owners expose a live journal
 * stream, while retained evidence owners check by historical leaf whether a journal still exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

public sealed record StorageReviewStatus(StorageReviewedJournal Current, StorageReviewAcknowledgment Acknowledgment, bool ReviewPending, System.Collections.Immutable.ImmutableArray<string> Issues)
{
    /// <summary>
    /// Derived from Acknowledgment and kept out of JSON; the null-conditional gives null when no
    /// acknowledgment is set.
    /// </summary>
    [JsonIgnore]
    public string? RetainedAcknowledgmentLeaf => Acknowledgment?.FileName;
}

public sealed record StorageRetainedReviewSnapshot(string AcknowledgmentLeaf,
    StorageEvidenceVersion AcknowledgmentEvidence, StorageReviewAcknowledgment? Acknowledgment,
    StorageRetainedReviewReport Report, bool JournalPresent);

internal static class StorageReviewNames
{
    internal const int Version = 1;
    /// <summary>
    /// 64 * 1024 is 65,536 bytes and 960 * 1024 is 983,040 bytes.
    /// </summary>
    internal const int AckBytes = 64 * 1024;
    internal const int ArtifactCount = 4096;
    internal const int ReportBytes = 960 * 1024;

    /// <summary>
    /// GUIDs use the "N" format of 32 hex digits with no hyphens, so splitting on '-' yields
    /// exactly four parts; temporary names differ only by the leading dot and the .tmp suffix.
    /// </summary>
    internal static string Temporary(Guid association, string kind, Guid nonce)
        => $".storage-{association:N}-{kind}-{nonce:N}.tmp";
    internal static string Published(Guid association, string kind, Guid nonce)
        => $"storage-{association:N}-{kind}-{nonce:N}.json";
    internal static bool TryParse(string name, out Guid association, out string kind, out Guid nonce, out bool temporary)
    {
        association = Guid.Empty; kind = string.Empty; nonce = Guid.Empty; temporary = false;
        if (string.IsNullOrEmpty(name)) return false;
        // Set before any check, so temporary can be true even when the method returns false.
        temporary = name.StartsWith('.');
        var n = temporary ? name[1..] : name;
        if (!n.StartsWith("storage-", StringComparison.Ordinal)) return false;
        // For "storage-{32 hex}-ack-{32 hex}.json" the parts are "storage", the association,
        // "ack", and the nonce with its suffix; any extra hyphen makes more than four parts and
        // fails.
        var p = n.Split('-', StringSplitOptions.None);
        if (p.Length != 4 || !Guid.TryParseExact(p[1], "N", out association) || association == Guid.Empty ||
            !(p[2] is "report" or "ack")) return false;
        var suffix = temporary ? ".tmp" : ".json";
        // A temporary name must end in .tmp and a published one in .json; the suffix is cut off
        // before the nonce is parsed, and empty GUIDs are rejected.
        if (!p[3].EndsWith(suffix, StringComparison.Ordinal) || !Guid.TryParseExact(p[3].AsSpan(0, p[3].Length - suffix.Length), "N", out nonce) || nonce == Guid.Empty) return false;
        kind = p[2]; return true;
    }
}
internal sealed record StorageReviewArtifactInfo(string Leaf, string Identity, long ByteLength);
internal abstract class StorageReviewArtifacts : IDisposable
{
    internal abstract string DirectoryIdentity { get; }
    internal abstract bool IsOwned { get; }
    internal abstract IReadOnlyList<StorageReviewArtifactInfo> Artifacts(Guid association, int maximum, System.Threading.CancellationToken ct);
    internal abstract StorageReviewArtifact OpenArtifact(StorageReviewArtifactInfo expected, System.Threading.CancellationToken ct);
    internal abstract void DeleteArtifact(StorageReviewArtifact artifact, StorageEvidenceVersion expected, System.Threading.CancellationToken ct);
    public abstract void Dispose();
}
internal abstract class StorageReviewEvidence : StorageReviewArtifacts
{
    internal abstract string JournalLeaf { get; }
    internal abstract string JournalIdentity { get; }
    internal abstract System.IO.Stream Journal { get; }
    internal abstract StorageReviewArtifact CreateArtifact(string temporaryLeaf, System.Threading.CancellationToken ct);
    internal abstract void PublishNew(StorageReviewArtifact artifact, string publishedLeaf, System.Threading.CancellationToken ct);
    internal abstract void DeleteJournal(StorageEvidenceVersion expected, System.Threading.CancellationToken ct);
    /// <summary>
    /// By default export throws NotSupportedException, so only owners that override it can export.
    /// </summary>
    internal virtual StorageEvidenceExport CreateExport(string destination, System.Threading.CancellationToken ct) => throw new NotSupportedException("Bound storage evidence publication is unavailable on this owner.");
}
internal abstract class StorageRetainedReviewEvidence : StorageReviewArtifacts
{
    internal abstract bool JournalExists(string historicalLeaf, Guid association, System.Threading.CancellationToken ct);
    /// <summary>
    /// Retained owners delete by historical journal leaf and association.
    /// </summary>
    internal abstract void DeleteUnreferenced(StorageReviewArtifact artifact, StorageEvidenceVersion expected, string historicalLeaf, Guid association, System.Threading.CancellationToken ct);
}
internal abstract class StorageReviewArtifact : IDisposable
{ internal abstract string Leaf { get; } internal abstract string Identity { get; } internal abstract System.IO.Stream Stream { get; } internal abstract void FlushDurable(System.Threading.CancellationToken ct); public abstract void Dispose(); }

public sealed record StorageSelectionRoot(int SourceIndex, StorageObservation Observation, StorageProblem? Problem, bool Pinned, bool Stale);
