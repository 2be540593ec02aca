/*
 * Opens the recovery journal and finds the preparation, content-update and cleanup records that
 * share one nonce. It then opens the archive's parent directory, the current archive file and the
 * retained snapshot in that order, and throws Changed whenever any of them differs from what the
 * journal recorded. Each acquisition sits in its own nested try block, so a failure disposes only
 * what was already opened and then rethrows. Claim may succeed only once, and Reserve and Create
 * refuse to work until it has. One lock serializes every public operation with Dispose, which
 * releases the handles and then the journal.
 */
using System;
using System.Linq;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>Same-process custody of a complete restoration source pair.</summary>
internal sealed class WindowsArchiveRestorationLease : IArchiveContentRestorationLease
{
	/// <summary>
	/// Guards claimed and disposed and serializes every review and directory call made through the
	/// lease.
	/// </summary>
	private readonly object gate = new();
	private readonly WindowsArchiveRecoveryJournal journal;
	private readonly WindowsArchiveDirectory directory;
	private readonly WindowsArchiveFile target;
	private readonly WindowsArchiveFile snapshot;
	private bool claimed;
	private bool disposed;

	private WindowsArchiveRestorationLease(
		string path,
		string expectedSha256,
		Guid nonce,
		CancellationToken ct)
	{
		// The journal is opened first and the outermost catch disposes it, so a failure at any
		// later step still releases it.
		journal = WindowsArchiveRecoveryJournal.Open(path, expectedSha256, ct);
		try
		{
			var model = this.Journal.RetainedArchiveRecovery();
			// Single throws InvalidOperationException when no record or more than one record has
			// this nonce, and Open rewraps that as a blocked ArchiveWriteException.
			Preparation = model.Transactions.Single(t => t.Nonce == nonce);
			Content = model.ContentUpdates.Single(t => t.Nonce == nonce);
			Catalog = model.ContentCleanups.Single(t => t.Nonce == nonce);
			// The pair is rejected if a recovery is already recorded for this nonce, if the
			// snapshot or private output is missing, or if the cleanup is already resolved.
			if (model.ContentRecoveries.Any(t => t.Nonce == nonce)
				|| Content.Snapshot is null || Content.PrivateOutput is null
				|| Catalog.IsResolved)
				throw Changed();
			directory = WindowsArchiveDirectory.Open(System.IO.Path.GetDirectoryName(Preparation.ArchivePath)!);
			try
			{
				// The parent folder must still have the identity the preparation recorded, so a
				// replaced folder at the same path is refused.
				if (directory.Identity.ToString() != Preparation.ParentIdentity) throw Changed();
				target = directory.OpenSource(System.IO.Path.GetFileName(Preparation.ArchivePath),
					85_899_345_920L);
				try
				{
					target.BindUpdateSource();
					Target = new ArchiveRetainedBinding(target, ((IArchiveRetainedFile)target).Observe(ct));
					// The current archive must still be the recorded private output with matching
					// metadata and origin digests, and its content hash must differ from the
					// snapshot's.
					if (Target.Reviewed.Version != Content.PrivateOutput
						|| Target.Reviewed.MetadataDigest != Content.PrivateMetadataSha256
						|| Target.Reviewed.Origin.Digest != Content.RequiredOriginSha256
						|| Target.Reviewed.Version.Sha256 == Content.Snapshot.Sha256)
						throw Changed();
					// Only the last cleanup artifact is used, and it must be the content-update
					// snapshot at the recorded path and version.
					var artifact = Catalog.Artifacts[^1];
					if (artifact.Path != Content.SnapshotPath
						|| artifact.Kind is not ArchiveArtifactKind.ContentUpdateSnapshot
						|| artifact.Version != Content.Snapshot)
						throw Changed();
					// An absent artifact comes back as null, and that null becomes Changed.
					snapshot = directory.OpenRecoveryArtifactOrAbsent(System.IO.Path.GetFileName(artifact.Path),
						Identity(artifact.Version.Identity), WindowsArchiveArtifactKind.Stage,
						artifact.Version.Length) ?? throw Changed();
					try
					{
						snapshot.BindUpdateSource();
						snapshot.ReviewRecoveredCleanup(artifact, Catalog.ParentIdentity, ct);
						Snapshot = new ArchiveRetainedBinding(snapshot, ((IArchiveRetainedFile)snapshot).Observe(ct));
						// One full review of both bindings runs before the constructor returns.
						Review(ct);
					}
					catch
					{
						snapshot.Dispose();
						throw;
					}
				}
				catch
				{
					target.Dispose();
					throw;
				}
			}
			catch
			{
				directory.Dispose();
				throw;
			}
		}
		catch
		{
			journal.Dispose();
			throw;
		}
	}

	internal static WindowsArchiveRestorationLease Open(
		string path,
		string expectedSha256,
		Guid nonce,
		CancellationToken ct)
	{
		// Only ArgumentException and InvalidOperationException are rewrapped, so Changed results,
		// cancellation and other exceptions pass through unchanged.
		try { return new(path, expectedSha256, nonce, ct); }
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
		{
			throw new ArchiveWriteException(ArchiveWriteReason.Blocked,
				"A complete matching retained snapshot and current archive are required for restoration.",
				exception);
		}
	}

	/// <inheritdoc />
	public JobJournal Journal => journal.Journal;

	/// <inheritdoc />
	public ArchiveTransactionFacts Preparation { get; }

	/// <inheritdoc />
	public ArchiveContentUpdateFacts Content { get; }

	/// <inheritdoc />
	public ArchiveContentCleanupFacts Catalog { get; }

	/// <inheritdoc />
	public ArchiveRetainedBinding Target { get; }

	/// <inheritdoc />
	public ArchiveRetainedBinding Snapshot { get; }

	/// <inheritdoc />
	public IArchiveContentUpdateSource TargetSource => target;

	/// <inheritdoc />
	public void Claim(CancellationToken ct)
	{
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			if (claimed)
				throw Changed();

			claimed = true;
			// Review locks the same gate again, which works because Monitor locks are reentrant.
			Review(ct);
		}
	}

	/// <inheritdoc />
	public void Review(CancellationToken ct)
	{
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			// The model's return value is discarded, so only the work done by rereading the
			// journal matters here.
			this.Journal.RetainedArchiveRecovery();
			target.RequireClearUpdateSource();
			((IArchiveRetainedFile)target).Review(Target.Reviewed, ct);
			ReviewSnapshot(ct);
		}
	}

	/// <summary>Rereviews only the retained source.</summary>
	public void ReviewSnapshot(CancellationToken ct)
	{
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			this.Journal.RetainedArchiveRecovery();
			snapshot.RequireClearUpdateSource();
			// Uses the same last artifact and parent identity that the constructor checked.
			snapshot.ReviewRecoveredCleanup(Catalog.Artifacts[^1], Catalog.ParentIdentity, ct);
			((IArchiveRetainedFile)snapshot).Review(Snapshot.Reviewed, ct);
		}
	}

	/// <inheritdoc />
	public ArchiveArtifactReservation Reserve(Guid nonce, ArchiveArtifactKind kind, long maximum)
	{
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			// Both artifact operations are allowed only after a successful Claim.
			if (!claimed)
				throw Changed();

			// The cast maps the core kind to the Windows kind by its underlying value.
			return directory.ReserveArtifact(nonce, (WindowsArchiveArtifactKind)kind, maximum);
		}
	}

	/// <inheritdoc />
	public IArchiveContentUpdateStage Create(ArchiveArtifactReservation reservation)
	{
		lock (gate)
		{
			ObjectDisposedException.ThrowIf(disposed, this);
			if (!claimed)
				throw Changed();

			return directory.CreateArtifact(reservation);
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		lock (gate)
		{
			if (disposed) return;
			// The flag is set before anything is released, so later calls fail with
			// ObjectDisposedException, and a second Dispose returns early.
			disposed = true;
			try
			{
				// Snapshot, target and directory are released in that order, and the finally block
				// disposes the journal even if one of them throws.
				snapshot.Dispose();
				target.Dispose();
				directory.Dispose();
			}
			finally { journal.Dispose(); }
		}
	}

	private static LanteZo.Core.FileSystem.FileIdentity Identity(string value)
		=> WindowsArchiveRecoveryIdentity.Parse(value);

	/// <summary>
	/// Every mismatch is reported as Blocked with the same message.
	/// </summary>
	private static ArchiveWriteException Changed() => new(ArchiveWriteReason.Blocked,
		"The current archive or retained snapshot differs from the reviewed restoration source; keep both versions.");
}
