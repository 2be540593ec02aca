/*
 * Supplies storage evidence through a record of swappable open delegates and abstract readers, and
 * prunes old reviewed evidence one item per call. Entries lazily streams a directory's entries
 * from a backend cursor, batch by batch. PruneOldest scans journals first and prunes the oldest
 * finished one when the limits allow; only if no journal qualifies does it scan acknowledgment
 * artifacts whose journal is gone. Entries belonging to jobs in the live set are skipped in both
 * scans. ApplyPolicy calls PruneOldest repeatedly until it returns false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Every reader in this file is obtained through these delegates. OpenHistory is optional and
/// defaults to null.
/// </summary>
internal sealed record StorageEvidenceBackend(
	Func<string, string, CancellationToken, StorageReviewEvidence> OpenJournal,
	Func<string, CancellationToken, StorageRetainedReviewEvidence> OpenArtifacts,
	Func<string, string, CancellationToken, StorageEvidenceObservation> ObserveJournal,
	Func<string, bool, CancellationToken, StorageEvidenceCursor> OpenCursor,
	Func<string, string, CancellationToken, StorageHistoryEvidence> OpenHistory = null);

internal abstract class StorageHistoryEvidence : IDisposable
{
	internal abstract string DirectoryIdentity { get; }

	internal abstract string Identity { get; }

	internal abstract Stream Stream { get; }

	[ExcludeFromCodeCoverage(Justification = "Test evidence readers reject export by default; the durable reader's native stream acquisition is exercised through the storage route.")]
	internal virtual IDisposable ClaimExportOutput() => throw new NotSupportedException("Storage call export is unavailable on this evidence reader.");

	[ExcludeFromCodeCoverage(Justification = "The direct disk publisher is exercised; this virtual bridge preserves a reader's no-destination boundary.")]
	internal virtual StorageEvidenceExport CreateExport(string destination, CancellationToken ct) => throw new NotSupportedException("Bound storage evidence publication is unavailable on this reader.");

	public abstract void Dispose();
}

public sealed record StorageExportResult(string Destination, string Warning);

internal abstract class StorageEvidenceExport : IDisposable
{
	internal abstract Stream Stream { get; }

	internal abstract StorageExportResult Publish(CancellationToken ct);

	public abstract void Dispose();
}

internal abstract class StorageEvidenceCursor : IDisposable
{
	internal abstract string DirectoryIdentity { get; }

	internal abstract IReadOnlyList<StorageReviewArtifactInfo> ReadBatch(CancellationToken ct);

	public abstract void Dispose();

	/// <summary>
	/// As an iterator, it opens the cursor only on the first MoveNext and disposes it when
	/// enumeration ends or the enumerator is disposed.
	/// </summary>
	internal static IEnumerable<StorageReviewArtifactInfo> Entries(StorageEvidenceBackend backend, string directory, bool artifacts, string expectedIdentity, CancellationToken ct)
	{
		StorageEvidenceCursor cursor;
		// A missing directory yields an empty sequence only when no identity is expected; with an
		// expected identity the FileNotFoundException propagates.
		try { cursor = backend.OpenCursor(directory, artifacts, ct); }
		catch (FileNotFoundException) when (expectedIdentity is null) { yield break; }
		using (cursor)
		{
			// An expected identity guards against the directory being swapped between listing and
			// reading.
			if (expectedIdentity is not null && cursor.DirectoryIdentity != expectedIdentity) throw new IOException("The evidence cursor opened a changed namespace.");
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				var batch = cursor.ReadBatch(ct);
				// An empty batch is the cursor's end-of-listing signal.
				if (batch.Count == 0) break;
				foreach (var entry in batch) yield return entry;
			}
		}
	}
}

/// <summary>Evidence retention that calls the atomic journal/artifact mutators.</summary>
internal static class StorageEvidenceRetention
{
	/// <summary>
	/// Returns true only when the backend prune call reports success. Passing a cutoff that is not
	/// Utc, or a negative keep, throws ArgumentOutOfRangeException (named keep in both cases).
	/// </summary>
	internal static bool PruneOldest(string directory, StorageEvidenceBackend backend,
		IReadOnlySet<Guid> live, CancellationToken ct, int? keep = null, DateTime? cutoffUtc = null)
	{
		if ((keep is < 0) || cutoffUtc is { Kind: not DateTimeKind.Utc }) throw new ArgumentOutOfRangeException(nameof(keep));
		long reportCount = 0;
		StorageReviewedJournal oldestReport = null;
		var oldestUtc = DateTime.MaxValue;
		foreach (var entry in StorageEvidenceCursor.Entries(backend, directory, false, null, ct))
		{
			ct.ThrowIfCancellationRequested();
			var leaf = entry.Leaf;
			if (!StorageJournalPolicy.IsCandidate(leaf)) continue;
			if (StorageJournalPolicy.TryJobId(leaf, out var id) && live.Contains(id)) continue;
			try
			{
				using var file = backend.OpenJournal(directory, leaf, ct);
				var status = JournalRecovery.ReadStorageReviewStatus(file, ct);
				// This IOException is caught below like any read failure, so an entry that changed
				// mid-scan is skipped rather than ending the scan.
				if (status.Current.Evidence.Identity != entry.Identity || status.Current.Evidence.ByteLength != entry.ByteLength) throw new IOException("The storage cursor entry changed during retention selection.");
				if (status.ReviewPending) continue;
				reportCount++;
				// Undated reports get MaxValue, so they sort last and never fall before a cutoff.
				var at = status.Current.CreatedUtc ?? status.Acknowledgment?.AcknowledgedUtc ?? DateTime.MaxValue;
				// Strict less-than keeps the first report seen on a tie, and the null check admits
				// the first report even when its time is MaxValue.
				if (oldestReport is null || at < oldestUtc) { oldestUtc = at; oldestReport = status.Current; }
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
		// A null keep prunes unconditionally; with keep 200, a count of 201 prunes. A null cutoff
		// makes the comparison false.
		if (oldestReport is not null && (keep is null || reportCount > keep || oldestUtc < cutoffUtc))
		{
			using var file = backend.OpenJournal(directory, oldestReport.JournalLeaf, ct);
			return JournalRecovery.PruneStorageJournal(file, oldestReport, ct);
		}

		StorageRetainedReviewSnapshot oldestArtifactReview = null;
		// The artifact scan counts afresh, so keep applies to each kind separately.
		reportCount = 0;
		foreach (var entry in StorageEvidenceCursor.Entries(backend, directory, true, null, ct))
		{
			ct.ThrowIfCancellationRequested();
			var leaf = entry.Leaf;
			// Only acknowledgment artifacts with the file flag unset are candidates.
			if (!StorageReviewNames.TryParse(leaf, out var jobId, out var role, out _, out var fileExists)
				|| role != "ack" || fileExists)
				continue;
			if (live.Contains(jobId)) continue;
			using var artifacts = backend.OpenArtifacts(directory, ct);
			var identified = artifacts.Artifacts(jobId, 4096, ct).SingleOrDefault(it => it.Leaf == leaf);
			// An artifact that does not match the cursor's identity and length is skipped
			// silently.
			if (identified is null || identified.Identity != entry.Identity || identified.ByteLength != entry.ByteLength) continue;
			var review = JournalRecovery.ReadRetainedStorageReview(artifacts, identified, ct);
			// Reviews whose journal still exists are left to the journal scan above.
			if (review is null || review.JournalPresent) continue;
			reportCount++;
			if (oldestArtifactReview is null || review.Report.ReviewedUtc < oldestArtifactReview.Report.ReviewedUtc) oldestArtifactReview = review;
		}
		if (oldestArtifactReview is null || !(keep is null || reportCount > keep || oldestArtifactReview.Report.ReviewedUtc < cutoffUtc)) return false;
		using var retained = backend.OpenArtifacts(directory, ct);
		return JournalRecovery.PruneRetainedStorageReview(retained, oldestArtifactReview, ct);
	}

	/// <summary>
	/// Each pass rescans the directory and prunes at most one item, so a large backlog costs one
	/// full scan per item. The cutoff is fixed once, before the loop.
	/// </summary>
	internal static void ApplyPolicy(string directory, StorageEvidenceBackend backend,
		IReadOnlySet<Guid> live, CancellationToken ct, int keep = 200, TimeSpan? age = null)
	{
		var cutoff = DateTime.UtcNow - (age ?? TimeSpan.FromDays(30));
		while (PruneOldest(directory, backend, live, ct, keep, cutoff)) ct.ThrowIfCancellationRequested();
	}
}
