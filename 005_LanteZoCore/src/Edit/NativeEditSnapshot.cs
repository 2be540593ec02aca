/*
 * Keeps one captured edit file open inside a leased directory and lets archive writes, uploads and
 * saved-copy attachment use it only while its guards still hold. Each entry point takes the single
 * gate lock and calls Live. Reviews, reads and tree operations also re-observe the live file
 * through Review and require it to match Expected and carry no EFS encryption. A mismatch raises a
 * SourceChanged ArchiveWriteException. Tree and ReadFile expose the file to archive capture as a
 * one-file selection, with every read routed back through OpenRead. Dispose takes a storage
 * mutation outside the lock, then under it verifies and deletes the owned files in order, closes
 * each handle and rethrows the first failure.
 */
using System.Runtime.ExceptionServices;
using LanteZo.Core.Archives;

namespace LanteZo.Core.Edit;

/// <summary>
/// Dispose releases the file (or seal), records, both directory leases and the admission, so these
/// should not be disposed elsewhere while the snapshot is live.
/// </summary>
internal sealed class NativeEditSnapshot(
	EditDirectoryLease capture,
	EditDirectoryLease directory,
	FileStream file,
	ArchiveFileObservation expected,
	EditPublishedRecord[] records,
	EditSessionRecord session,
	EditSnapshotAdmission admission,
	Func<CancellationToken, EditStorageMutation> acquireMutation,
	ISealedEditSnapshot? seal)
	: IArchiveOwnedEditInput, IArchiveRetainedFile, IRetainedEditUpload
{
	/// <summary>
	/// Serializes liveness checks, reviews, handle reads and Dispose; the OpenRead callback also
	/// locks it, so a read cannot overlap disposal.
	/// </summary>
	private readonly object gate = new();
	/// <summary>
	/// AttachSavedCopy appends the save-copy record here, so Dispose reviews and deletes it along
	/// with the captured ones.
	/// </summary>
	private readonly List<EditPublishedRecord> ownedRecords = [.. records];
	private bool disposed;
	/// <summary>
	/// Once set, a second AttachSavedCopy fails and Dispose keeps the capture folder, reporting its
	/// path instead of removing it.
	/// </summary>
	private bool savedCopyHold;

	internal ArchiveFileObservation Expected { get; } = expected;

	internal string DirectoryPath => directory.Path;

	public string SourcePath { get; } = Path.Combine(directory.Path, expected.LeafName);

	public string ObjectIdentity => Expected.Version.Identity;

	ArchiveFileObservation IArchiveRetainedFile.Observe(CancellationToken ct) => Review(ct);

	void IArchiveRetainedFile.Review(ArchiveFileObservation reviewed, CancellationToken ct)
	{
		// The caller's observation is compared before re-reading the live file, so a stale
		// observation fails even if the file itself is unchanged.
		if (!Expected.Matches(reviewed)) { throw Changed(); }
		Review(ct);
	}

	Stream IArchiveRetainedFile.OpenReadView(ArchiveFileObservation reviewed, CancellationToken ct) =>
		OpenRead(reviewed, ct);

	internal void RequireSession(EditSessionRecord record)
	{
		lock (gate)
		{
			Live();
			// The same id with a different stored-record hash still counts as a changed session.
			if (record.Id != session.Id || record.StoredRecordSha256 != session.StoredRecordSha256)
			{
				throw Changed();
			}
		}
	}

	internal string CaptureIdentity => capture.Identity;

	internal void AttachSavedCopy(EditSaveCopyIntent intent, CancellationToken ct)
	{
		// The early check avoids taking a mutation for a disposed snapshot; acquireMutation then
		// runs without holding gate, and everything is rechecked under the lock.
		lock (gate) { Live(); }
		EditStorageMutation destination = acquireMutation(ct);
		try
		{
			lock (gate)
			{
				destination.Review(ct);
				Review(ct);
				intent.RequireSource(session, capture.Identity, Expected);
				if (savedCopyHold)
				{
					throw new IOException("This captured edit already has a saved-copy attempt.");
				}
				// storeRoot is the grandparent of the capture folder, e.g. capture "/r/s/c" gives
				// "/r".
				string storeRoot = Path.GetDirectoryName(Path.GetDirectoryName(capture.Path))!;
				string destinationDirectory = Path.TrimEndingDirectorySeparator(intent.DestinationDirectory);
				// The added separator keeps a sibling such as "/r2" from matching root "/r", while
				// "/r" itself and "/r/x" are rejected, ignoring case.
				if (string.Equals(destinationDirectory, storeRoot, StringComparison.OrdinalIgnoreCase) ||
					destinationDirectory.StartsWith(
						Path.TrimEndingDirectorySeparator(storeRoot) + Path.DirectorySeparatorChar,
						StringComparison.OrdinalIgnoreCase))
				{
					throw new IOException(
						"Choose a saved-copy destination outside the private edit-session store.");
				}

				byte[] bytes = intent.Encode();
				// The hold is set before the record is written, so if CreateRecordBytes throws,
				// Dispose still keeps the files instead of deleting them.
				savedCopyHold = true;
				ownedRecords.Add(EditSessionStore.CreateRecordBytes(capture, "save-copy.json", bytes, ct));
				// Both guards are rechecked after the write, so a change during it is not hidden.
				Review(ct);
				destination.Review(ct);
			}
		}
		finally
		{
			destination.Dispose();
		}
	}

	void IRetainedEditUpload.RequireRequest(LanteZo.Core.Jobs.JobRequest request)
	{
		lock (gate)
		{
			Live();
			// Examples: "/a/b.txt" gives slash 2 and parent "/a"; "/b.txt" gives slash 0 and
			// parent "/"; "b.txt" gives -1, which the slash >= 0 test below rejects.
			int slash = session.RemotePath.LastIndexOf('/');
			string parent = slash == 0 ? "/" : slash > 0 ? session.RemotePath[..slash] : "";
			
			// Only one shape passes: a remote session uploading exactly this non-container,
			// non-link file to the same SFTP profile, parent and name. It must also be either an
			// approved recreation with no expected target and Skip conflicts, or a replacement
			// with an expected target and a 64-character hex SHA-256.
			if (session.IsRemote && slash >= 0 &&
				request.Kind == LanteZo.Core.Jobs.TransferKind.Upload &&
				request.Sources.Count == 1 && !request.Sources[0].IsContainer &&
				request.Sources[0].FileSystemPath == SourcePath &&
				(request.Sources[0].Flags & LanteZo.Core.Resources.EntryFlags.Link) == 0 &&
				request.Destination is { Scheme: "sftp", Container: null } destination &&
				destination.Session == session.ProfileId && destination.Path == parent &&
				request.NewName == session.DisplayName &&
				(request.EditRecreateApproved
					// A verified Over replacement alone must not become a missing-name
					// recreation: the explicit skip proves the user approved the create.
					? !request.ExpectedTarget.HasValue && request.ExpectedTargetSha256 is null &&
						request.Options.Conflicts == LanteZo.Core.Jobs.ConflictPolicy.Skip
					: request.ExpectedTarget.HasValue &&
						request.ExpectedTargetSha256 is { Length: 64 } sha &&
						sha.All(char.IsAsciiHexDigit)))
			{
				return;
			}
			throw new IOException(
				"The retained edit copy authorizes only the reviewed server replacement or an explicit missing-name recreation.");
		}
	}

	public void RequireRequest(ArchivePlan request)
	{
		lock (gate)
		{
			Live();
			// A change is considered only with a baseline, no source move and exactly one change.
			ArchiveChange? change = request.Baseline != null && !request.MoveSources &&
				request.Changes.Count == 1 ? request.Changes[0] : null;
			if (change == null || change.Kind != ArchiveChangeKind.Replace ||
				change.NewMemberPath != null || change.SourcePath != SourcePath)
			{
				throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
					"The retained edit snapshot authorizes one exact native member replacement.");
			}

			// A null profile means a legacy ZIP edit, which must carry no ordinal, native
			// baseline, manifest digest or conflict policy.
			if (request.Profile is null)
			{
				if (!session.IsLegacyZip ||
					request.ArchivePath != session.ArchivePath ||
					change.MemberPath != session.MemberPath ||
					change.Ordinal != null ||
					request.NativeBaseline != null ||
					request.ReviewedManifestDigest != null ||
					request.AddConflictPolicy != null)
				{
					throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
						"The retained copy belongs to a different ZIP edit.");
				}
			}
			else
			{
				// A native edit must match profile and member occurrence and must not ask to
				// replace existing entries.
				if (!session.IsNativeArchive ||
					request.ArchivePath != session.ArchivePath ||
					request.Profile != session.ArchiveProfile ||
					change.MemberPath != session.MemberPath ||
					change.Ordinal != session.MemberOccurrence ||
					request.ReplaceExisting ||
					request.AddConflictPolicy != null)
				{
					throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
						"The retained copy belongs to a different native archive edit.");
				}

				if (request.NativeBaseline == null || request.ReviewedManifestDigest == null)
				{
					throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
						"The native archive review is missing.");
				}
			}
		}
	}

	public IArchiveSelectionTree OpenTree(string parent, CancellationToken ct)
	{
		lock (gate)
		{
			Review(ct);
			// A tree is only offered for the snapshot's own directory.
			if (parent != directory.Path)
			{
				throw Changed();
			}
			return new Tree(this);
		}
	}

	/// <summary>Rechecks every captured guard and returns its exact reviewed file.</summary>
	internal ArchiveFileObservation Review(CancellationToken ct)
	{
		lock (gate)
		{
			Live();
			RequireClearSnapshot();
			// The EFS check runs both before and after the observation, so encryption applied
			// while observing is also caught.
			ArchiveFileObservation live = directory.ObserveSnapshot(file, Expected.LeafName, ct,
				1024L * 1024 * 1024, false,
				"The retained edit snapshot uses Windows EFS. LanteZo cannot copy its bytes without losing that protection.");
			RequireClearSnapshot();
			if (!live.Matches(Expected))
			{
				throw Changed();
			}
			// Expected is returned rather than the live observation, so callers keep the exact
			// reviewed value.
			return Expected;
		}
	}

	internal Stream OpenRead(ArchiveFileObservation reviewed, CancellationToken ct)
	{
		lock (gate)
		{
			if (!Expected.Matches(reviewed))
			{
				throw Changed();
			}
			Review(ct);
			// Length is fixed to the reviewed length. Each positional read relocks, rechecks
			// disposal, the token given to OpenRead and EFS, and IsReadable lets the stream see
			// disposal.
			return new ArchiveRetainedReadStream(Expected.Version.Length,
				(offset, buffer) =>
				{
					lock (gate)
					{
						Live();
						ct.ThrowIfCancellationRequested();
						RequireClearSnapshot();
						int read = RandomAccess.Read(file.SafeFileHandle, buffer, offset);
						RequireClearSnapshot();
						return read;
					}
				}, IsReadable);
		}
	}

	private void RequireClearSnapshot() =>
		ArchiveOuterEfs.RequireClear(file.SafeFileHandle,
			"The retained edit snapshot uses Windows EFS. LanteZo cannot copy its bytes without losing that protection.");

	private bool IsReadable()
	{
		lock (gate) { return !disposed; }
	}

	/// <summary>
	/// Callers hold gate, so disposed is read consistently.
	/// </summary>
	private void Live()
	{
		if (disposed) { throw Changed(); }
	}

	private static ArchiveWriteException Changed() =>
		new(ArchiveWriteReason.SourceChanged,
			"The retained edit snapshot is no longer the reviewed source.");

	public void Dispose()
	{
		bool remove;
		lock (gate)
		{
			if (disposed) { return; }
			// Only the removal decision is made here; the mutation is taken outside the lock.
			remove = !savedCopyHold && directory.CanRemoveOwnedDirectories;
		}

		EditStorageMutation? mutation = null;
		Exception? issue = null;
		// Only the first failure is kept, so later cleanup steps still run.
		void Close(Action action)
		{
			try { action(); }
			catch (Exception failure) { issue ??= failure; }
		}
		if (remove)
		{
			try { mutation = acquireMutation(CancellationToken.None); }
			catch (Exception failure) { issue = failure; }
		}

		lock (gate)
		{
			// Another Dispose finished while the mutation was being taken, so this call drops its
			// error and only releases that mutation.
			if (disposed)
			{
				issue = null;
			}
			else
			{
				disposed = true;
				if (issue is null)
				{
					try
					{
						// Throwing skips all deletion but still falls through to closing every
						// handle, and the message is rethrown to the caller.
						if (savedCopyHold || !directory.CanRemoveOwnedDirectories)
						{
							throw new IOException(
								"The temporary edit copy is kept for cleanup review at " + capture.Path);
						}
						// When no hold exists and removal is allowed, remove was true and
						// acquisition succeeded, since issue is null.
						mutation!.Review(CancellationToken.None);
						// The capture folder must hold exactly these three names before anything
						// is deleted.
						RequireNames(capture, ["capture.json", "captured.json", "files"]);
						RequireNames(directory, [Expected.LeafName]);
						// Records are reviewed before and after the snapshot removal and only then
						// deleted, so a record changed meanwhile stops cleanup.
						foreach (EditPublishedRecord record in ownedRecords)
						{
							record.Review(CancellationToken.None);
						}
						RequireClearSnapshot();
						// With a seal the file is retired through it instead of deleted through
						// the directory lease.
						if (seal is null)
						{
							directory.DeleteSnapshot(file, Expected.LeafName, Expected, CancellationToken.None);
						}
						else
						{
							seal.Retire(Expected, CancellationToken.None);
						}
						directory.RemoveEmpty(CancellationToken.None);
						// After the snapshot folder is gone, only the two JSON names may remain.
						RequireNames(capture, ["capture.json", "captured.json"]);
						foreach (EditPublishedRecord record in ownedRecords)
						{
							record.Review(CancellationToken.None);
						}
						foreach (EditPublishedRecord record in ownedRecords)
						{
							record.Delete(CancellationToken.None);
						}
						capture.RemoveEmpty(CancellationToken.None);
						mutation.Review(CancellationToken.None);
					}
					catch (Exception failure)
					{
						issue = failure;
					}
				}
				// Close before revalidation so its final namespace proof sees the
				// genuinely removed capture directory, not an owned store handle.
				if (seal is null) { Close(file.Dispose); } else { Close(seal.Dispose); }
				foreach (EditPublishedRecord record in ownedRecords) { Close(record.Dispose); }
				Close(directory.Dispose);
				Close(capture.Dispose);
				// Admission is released last, after every handle is closed.
				Close(admission.Release);
			}
		}
		// The mutation is disposed outside gate, even after a failed cleanup.
		if (mutation is not null) { Close(mutation.Dispose); }
		// Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
		if (issue is not null) { ExceptionDispatchInfo.Capture(issue).Throw(); }
	}

	private static void RequireNames(EditDirectoryLease directory, string[] expected)
	{
		// Both sides are sorted ordinally, so listing order does not matter, but any extra or
		// missing name fails.
		IEnumerable<string> actual = directory.Names(CancellationToken.None)
			.Order(StringComparer.Ordinal);
		if (!actual.SequenceEqual(expected.Order(StringComparer.Ordinal)))
		{
			throw new IOException(
				"The temporary edit folder contains unexpected entries. Its files are kept at " +
				directory.Path);
		}
	}

	/// <summary>One handle-scoped read for the retained upload worker.</summary>
	private sealed class ReadFile : Stream, IArchiveRetainedFile
	{
		private readonly NativeEditSnapshot owner;
		private readonly Stream view;

		/// <summary>
		/// The view opens at construction, so building a ReadFile fails at once if the snapshot has
		/// changed.
		/// </summary>
		internal ReadFile(NativeEditSnapshot owner, CancellationToken ct)
		{
			this.owner = owner;
			view = owner.OpenRead(owner.Expected, ct);
		}

		public override bool CanRead => view.CanRead;
		public override bool CanSeek => view.CanSeek;
		public override bool CanWrite => false;
		public override long Length => view.Length;
		public override long Position { get => view.Position; set => view.Position = value; }
		public string ObjectIdentity => owner.Expected.Version.Identity;

		public ArchiveFileObservation Observe(CancellationToken ct) =>
			owner.Review(ct);

		public void Review(ArchiveFileObservation expected, CancellationToken ct)
		{
			if (!owner.Expected.Matches(expected)) { throw Changed(); }
			owner.Review(ct);
		}

		public Stream OpenReadView(ArchiveFileObservation expected, CancellationToken ct) =>
			owner.OpenRead(expected, ct);

		public override int Read(byte[] buffer, int offset, int count) =>
			view.Read(buffer, offset, count);

		public override int Read(Span<byte> buffer) => view.Read(buffer);

		public override long Seek(long offset, SeekOrigin origin) =>
			view.Seek(offset, origin);

		public override void Flush() => view.Flush();

		public override void SetLength(long length) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) =>
			throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing) { view.Dispose(); }
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Presents the snapshot as one root file; Enumerate and CaptureDirectory always throw because
	/// it has no directories.
	/// </summary>
	private sealed class Tree(NativeEditSnapshot owner) : IArchiveSelectionTree
	{
		private bool disposed;

		public ArchiveSelectionEntry InspectRoot(string leaf, CancellationToken ct)
		{
			Live();
			ArchiveFileObservation observation = owner.Review(ct);
			if (leaf != observation.LeafName)
			{
				throw Changed();
			}
			return new ArchiveSelectionEntry(leaf, ArchiveSelectionKind.File, observation.Version.Identity);
		}

		public void CaptureFile(ArchiveCapturedInputs inputs, int id,
			ArchiveSelectionNode node, CancellationToken ct)
		{
			Live();
			// The node must be a root entry whose leaf and identity both match the reviewed file.
			if (node.Parent != null || node.Entry.Leaf != owner.Expected.LeafName ||
				node.Entry.Identity != owner.Expected.Version.Identity)
			{
				throw Changed();
			}
			// Capture receives a factory, so each ReadFile opens its own view when invoked.
			inputs.Capture(id, () => new ReadFile(owner, ct), ct);
		}

		public void Enumerate(ArchiveSelectionNode node, Action<ArchiveSelectionEntry> visit,
			CancellationToken ct) => throw Changed();

		public void CaptureDirectory(ArchiveCapturedInputs inputs, int id,
			ArchiveSelectionNode node, CancellationToken ct) => throw Changed();

		public void ReviewDestination(string path, string identity,
			IReadOnlySet<string> directories, CancellationToken ct)
		{
			Live();
			owner.Review(ct);
			// A destination is refused if it is the snapshot file by identity or lies inside the
			// snapshot folder after full-path normalization, compared ordinally.
			if (identity == owner.Expected.Version.Identity ||
				Path.GetFullPath(path).StartsWith(owner.DirectoryPath +
					Path.DirectorySeparatorChar, StringComparison.Ordinal))
			{
				throw Changed();
			}
		}

		private void Live()
		{
			if (disposed) { throw Changed(); }
		}

		/// <summary>
		/// Disposing the tree only blocks further tree calls; the owner snapshot stays open.
		/// </summary>
		public void Dispose() => disposed = true;
	}
}
