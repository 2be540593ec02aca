/*
 * Reads and removes retained storage journals and the acknowledgment and report files left beside
 * them, tying each decision to the exact bytes read. ReadStorageReviewStatus hashes a bounded copy
 * of a journal, parses that same copy and looks for an acknowledgment bound to it.
 * PruneStorageJournal repeats that read and deletes only when the result still matches what was
 * reviewed. ReadRetainedStorageReview and PruneRetainedStorageReview do the same for the files
 * that outlive a pruned journal. ReadArtifact and ReadBounded bound every read and turn size,
 * identity or JSON mismatches into null or an exception.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanteZo.Core.Jobs;

public static partial class JournalRecovery
{
    /// <summary>
    /// Reads one retained storage journal and its acknowledgment: the journal's exact bytes (their length and
    /// SHA-256 are its evidence), what its records tell, and whether a current acknowledgment of exactly those
    /// bytes stands beside it. Review stays pending unless the journal finished cleanly or was acknowledged.
    /// </summary>
    internal static StorageReviewStatus ReadStorageReviewStatus(StorageReviewEvidence file, CancellationToken ct)
    {
        // The journal is read once into memory; the hash and the parsed records both come from
        // this copy, so they describe the same bytes even if the file changes afterwards.
        var bytes = ReadBounded(file.Journal, StorageJournalPolicy.JournalBytes, ct);
        var evidence = new StorageEvidenceVersion(file.JournalIdentity, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
        // The id parsed from the file name is the fallback when the journal has no header; the
        // success flag is not used.
        StorageJournalPolicy.TryJobId(file.JournalLeaf, out var named);
        using var stream = new MemoryStream(bytes, writable: false);
        var read = StorageTransformJournalReader.Read(stream, named, cancellation: ct);
        var collector = read.Collector;
        var history = History(collector, read);
        var association = collector.Header?.JobId ?? named;
        var current = new StorageReviewedJournal(association, file.DirectoryIdentity, file.JournalLeaf, evidence, history)
        {
            CreatedUtc = collector.Header?.CreatedUtc,
        };
        var issues = ImmutableArray.CreateBuilder<string>();
        if (collector.Damaged) issues.Add("The storage journal is damaged after its last whole record.");
        if (read.LimitReached) issues.Add("The storage journal reached its size limit.");
        if (collector.EffectUncertain) issues.Add("A storage change may or may not have happened.");
        StorageReviewAcknowledgment? acknowledgment = null;
        if (association != Guid.Empty)
        {
            var binding = StorageReviewBinding.From(current);
            // At most ArtifactCount artifacts of this association are examined; temporary files,
            // other kinds and names that do not parse are skipped.
            foreach (var artifact in file.Artifacts(association, StorageReviewNames.ArtifactCount, ct))
            {
                ct.ThrowIfCancellationRequested();
                if (!StorageReviewNames.TryParse(artifact.Leaf, out _, out var kind, out _, out var temporary) || kind != "ack" || temporary)
                    continue;
                var candidate = ReadArtifact<StorageReviewAcknowledgment>(file, artifact, StorageReviewNames.AckBytes, ct, out _);
                // An acknowledgment counts only at the current version and for a binding built
                // from this read, so any change to the journal's bytes, identity or location
                // leaves it unmatched; the first match wins.
                if (candidate is not null && candidate.Version == StorageReviewNames.Version && candidate.Reviewed == binding)
                {
                    acknowledgment = candidate;
                    break;
                }
            }
        }
        // Review stays pending only when the records ask for it and no matching acknowledgment was
        // found; the status carries a null acknowledgment when none matched.
        bool pending = collector.ReviewPending && acknowledgment is null;
        return new StorageReviewStatus(current, acknowledgment!, pending, issues.ToImmutable());
    }

    /// <summary>Removes a reviewed storage journal, only when it is still exactly the reviewed bytes and no
    /// longer needs review.</summary>
    internal static bool PruneStorageJournal(StorageReviewEvidence file, StorageReviewedJournal reviewed, CancellationToken ct)
    {
        var status = ReadStorageReviewStatus(file, ct);
        // The journal is read again and compared with the reviewed evidence, directory and leaf;
        // any difference, or a pending review, returns false without deleting.
        if (status.ReviewPending || status.Current.Evidence != reviewed.Evidence
            || status.Current.DirectoryIdentity != reviewed.DirectoryIdentity || status.Current.JournalLeaf != reviewed.JournalLeaf)
            return false;
        file.DeleteJournal(reviewed.Evidence, ct);
        return true;
    }

    /// <summary>The acknowledgment and report a journal left behind when it was pruned; null when either cannot
    /// be read as written.</summary>
    internal static StorageRetainedReviewSnapshot? ReadRetainedStorageReview(StorageRetainedReviewEvidence artifacts,
        StorageReviewArtifactInfo acknowledgmentInfo, CancellationToken ct)
    {
        // The association comes from the acknowledgment's file name and must equal the one
        // recorded inside it.
        if (!StorageReviewNames.TryParse(acknowledgmentInfo.Leaf, out var association, out var kind, out _, out var temporary)
            || kind != "ack" || temporary)
            return null;
        var acknowledgment = ReadArtifact<StorageReviewAcknowledgment>(artifacts, acknowledgmentInfo, StorageReviewNames.AckBytes, ct, out var ackEvidence);
        if (acknowledgment is null || ackEvidence is null || acknowledgment.Version != StorageReviewNames.Version
            || acknowledgment.Reviewed.AssociationId != association)
            return null;
        var reportInfo = artifacts.Artifacts(association, StorageReviewNames.ArtifactCount, ct)
            .SingleOrDefault(a => a.Leaf == acknowledgment.ReportLeaf);
        // The report's listed identity and length are checked against the acknowledgment before
        // the report is opened; its full evidence, hash included, and its report id are checked
        // after reading.
        if (reportInfo is null || reportInfo.Identity != acknowledgment.ReportEvidence.Identity
            || reportInfo.ByteLength != acknowledgment.ReportEvidence.ByteLength)
            return null;
        var report = ReadArtifact<StorageRetainedReviewReport>(artifacts, reportInfo, StorageReviewNames.ReportBytes, ct, out var reportEvidence);
        if (report is null || reportEvidence != acknowledgment.ReportEvidence || report.ReportId != acknowledgment.ReportId)
            return null;
        bool journalPresent = artifacts.JournalExists(acknowledgment.Reviewed.JournalLeaf, association, ct);
        return new StorageRetainedReviewSnapshot(acknowledgmentInfo.Leaf, ackEvidence, acknowledgment, report, journalPresent);
    }

    /// <summary>Removes a retained review whose journal is gone: its report, then its acknowledgment, each only
    /// as it was read.</summary>
    internal static bool PruneRetainedStorageReview(StorageRetainedReviewEvidence retained, StorageRetainedReviewSnapshot review, CancellationToken ct)
    {
        var acknowledgment = review.Acknowledgment;
        // Nothing is removed if the journal was present at snapshot time or is present now.
        if (review.JournalPresent || acknowledgment is null) return false;
        var association = acknowledgment.Reviewed.AssociationId;
        var historical = acknowledgment.Reviewed.JournalLeaf;
        if (retained.JournalExists(historical, association, ct)) return false;
        var infos = retained.Artifacts(association, StorageReviewNames.ArtifactCount, ct);
        var reportInfo = infos.SingleOrDefault(a => a.Leaf == acknowledgment.ReportLeaf);
        var ackInfo = infos.SingleOrDefault(a => a.Leaf == review.AcknowledgmentLeaf);
        if (ackInfo is null) return false;
        // The report goes first and may already be gone; if a prune is interrupted before the
        // acknowledgment is removed, ReadRetainedStorageReview reads the leftover acknowledgment
        // as null because its report is missing.
        if (reportInfo is not null)
        {
            using var report = retained.OpenArtifact(reportInfo, ct);
            retained.DeleteUnreferenced(report, acknowledgment.ReportEvidence, historical, association, ct);
        }
        using var ack = retained.OpenArtifact(ackInfo, ct);
        retained.DeleteUnreferenced(ack, review.AcknowledgmentEvidence, historical, association, ct);
        return true;
    }

    /// <summary>What a storage journal's records tell, as its history snapshot.</summary>
    private static StorageHistorySnapshot History(StorageTransformJournalCollector collector, StorageJournalReadResult read)
    {
        var header = collector.Header;
        var roots = header is null
            ? ImmutableArray<StorageHistoryRoot>.Empty
            : header.Roots.Select(r => new StorageHistoryRoot(r.SourceIndex, r.PinIndex, r.Path, r.Observation)).ToImmutableArray();
        StorageHistoryCall? last = null;
        if (collector.LastIntent is { } intent)
        {
            // An outcome is attached to the last intent only when it names the same call;
            // otherwise the call is shown without a result.
            var outcome = collector.LastOutcome is { } o && o.Call == intent.Call ? o : null;
            last = new StorageHistoryCall(intent.Call, intent.SourceIndex, intent.Path, intent.Identity, intent.Before, intent.Desired,
                outcome?.Disposition, outcome?.NoCallReason, outcome?.Result!)
            {
                EfsConsentId = intent.EfsConsentId,
                EfsReviewedKey = intent.EfsReviewedKey,
            };
        }
        var result = collector.Summary is { } summary ? collector.ToSnapshot(summary) : null;
        return new StorageHistorySnapshot(read.Prefix, roots, header?.Action, header?.Scope, header?.ReviewRevision,
            collector.EffectUncertain, collector.ReviewPending, collector.Damaged, collector.Ended, read.LimitReached,
            result!, last!);
    }

    private static T? ReadArtifact<T>(StorageReviewArtifacts owner, StorageReviewArtifactInfo info, int limit, CancellationToken ct,
        out StorageEvidenceVersion? evidence) where T : class
    {
        evidence = null;
        // An artifact listed as longer than the limit is refused without being opened.
        if (info.ByteLength > limit) return null;
        using var artifact = owner.OpenArtifact(info, ct);
        var bytes = ReadBounded(artifact.Stream, limit, ct);
        // The bytes read must match the listed length, and the opened file the listed identity;
        // evidence is set once both hold, so a JSON error still returns null with evidence filled
        // in.
        if (bytes.Length != info.ByteLength || artifact.Identity != info.Identity) return null;
        evidence = new StorageEvidenceVersion(info.Identity, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
        try { return JsonSerializer.Deserialize<T>(bytes, StorageTransformJournalCollector.Json); }
        catch (JsonException) { return null; }
    }

    private static byte[] ReadBounded(Stream stream, long limit, CancellationToken ct)
    {
        // Seekable streams are rewound so their whole content is read; others are read from
        // wherever they stand.
        if (stream.CanSeek) stream.Position = 0;
        using var copy = new MemoryStream();
        var buffer = new byte[1 << 16];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Example: with a limit of 100000 and full 65536-byte reads, the second read would
            // reach 131072 and throws before it is copied, unlike ReadArtifact, which returns
            // null.
            if (copy.Length + read > limit) throw new IOException("The storage evidence exceeds its size limit.");
            copy.Write(buffer, 0, read);
        }
        return copy.ToArray();
    }
}
