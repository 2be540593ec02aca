/*
 * Wraps a pinned Unix directory handle that serves as an archive destination or source folder, and
 * hands out file and subdirectory leases from it. Each operation takes Gate and calls
 * VerifyNamespace, which checks that both the path and the held descriptor still name the same
 * directory on the same volume. Before handing out a child, the code reopens its name and checks
 * that the identity has not changed. A children counter caps open leases at 16, and Dispose leaves
 * closing the directory handle to the last ReleaseChild. A private stage directory is a child with
 * the ".lantezo-archive-stage-" prefix, created or reopened from a public parent that it keeps as
 * privateStageParent; removing it locks the parent's Gate before its own.
 */
using System.IO;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Unix;

internal sealed partial class UnixArchiveDirectory : IDisposable, IArchiveDestinationSpace {
	/// <summary>
	/// Checks that the directory is open, has room for another lease and still sits at its path,
	/// without opening anything.
	/// </summary>
	internal void RequireSelectionRoot() {
		lock(Gate)
		{ RequireCapacity(); VerifyNamespace(); }
	}

	/// <summary>
	/// The leaf is validated before capture starts, and the callback observes the folder under
	/// whatever token the inputs pass in.
	/// </summary>
	internal void CaptureSourceDirectory(ArchiveCapturedInputs inputs, int id, string leaf, CancellationToken ct) {
		ArgumentNullException.ThrowIfNull(inputs);
		UnixArchiveNative.Leaf(leaf);
		inputs.CaptureDirectory(id, token => ObserveSourceDirectory(leaf, token), ct);
	}

	internal ArchiveDirectoryObservation ObserveSelectionDirectory(string leaf, CancellationToken ct)
		=> ObserveSourceDirectory(leaf, ct);

	/// <summary>
	/// Observes a subdirectory in two passes: metadata comes from one handle, the namespace is
	/// verified again, and the same name is reopened and compared. A folder swapped between the two
	/// opens therefore fails with SourceChanged instead of yielding metadata for a different
	/// object.
	/// </summary>
	private ArchiveDirectoryObservation ObserveSourceDirectory(string leaf, CancellationToken ct) {
		lock(Gate) {
			ct.ThrowIfCancellationRequested();
			RequireCapacity();
			VerifyNamespace();
			using SafeFileHandle child = UnixArchiveNative.ChildDirectory(directory, leaf);
			ArchiveUnixOuterMetadata metadata = ArchiveUnixOuterMetadata.CaptureDirectory(child, ct);
			VerifyNamespace();
			using SafeFileHandle reopened = UnixArchiveNative.ChildDirectory(directory, leaf);
			if(LanteZo.Core.FileSystem.UnixFiles.Stat(reopened) is not { IsDirectory: true } status || status.Identity != metadata.Identity)
				throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The selected folder now identifies a different object.");
			ct.ThrowIfCancellationRequested();
			// Mode & 511 keeps only the nine permission bits, so mode 0o40755 becomes 0o755 (493).
			// The nanosecond count is narrowed with checked, so an out-of-range value throws
			// instead of wrapping.
			return new ArchiveDirectoryObservation(metadata.Identity.ToString(), Identity.ToString(), leaf, metadata.Digest, metadata.Origin,
				new ArchiveTimestamp(metadata.Native.Modified.Seconds, checked((int)metadata.Native.Modified.Nanoseconds)),
				unchecked((int)(metadata.Native.Mode & 511u)), null);
		}
	}

	/// <summary>
	/// Reopens a file inside a private stage directory so that cleanup can own it. The object must
	/// be a regular file owned by user, carry the recorded identity string and be no larger than
	/// maximumLength, which is capped at 80 GiB. Any mismatch raises NeedsReview so the object is
	/// kept. A successful open counts as a lease and is marked cleanup-owned; on failure the handle
	/// is closed before the rethrow.
	/// </summary>
	internal UnixArchiveFile OpenOwnedForCleanup(string leaf, string expectedIdentity, long maximumLength) {
		UnixArchiveNative.Leaf(leaf);
		if(privateStageParent is null) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Cleanup reopening is limited to a private stage directory.");
		if(maximumLength is < 0 or > 80L * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maximumLength));
		lock(Gate) {
			RequireCapacity(); VerifyNamespace(); CheckCreationNamespace();
			SafeFileHandle handle = UnixArchiveNative.Child(directory, leaf, true);
			try {
				if(LanteZo.Core.FileSystem.UnixFiles.Stat(handle) is not { } status) throw UnixArchiveNative.Unavailable();
				if(!status.IsRegular || status.Identity.ToString() != expectedIdentity || status.Owner != user) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The recorded transaction name binds a different object; retain it.");
				if(status.Size is < 0 || status.Size > maximumLength) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The recorded transaction object exceeds its recorded size; retain it.");
				VerifyNamespace(); RequireName(leaf, status.Identity);
				var adopted = new UnixArchiveFile(this, handle, leaf, status.Identity, maximumLength, false, false, null);
				children++; adopted.MarkCleanupOwned(); return adopted;
			} catch { handle.Dispose(); throw; }
		}
	}

	internal bool IsPrivateStageDirectory => privateStageParent is not null;

	/// <summary>
	/// Removes a source folder only while its name still binds the identity recorded in expected;
	/// the handle used for that check is closed before the removal.
	/// </summary>
	internal void RemoveCapturedDirectory(string leaf, ArchiveDirectoryObservation expected, CancellationToken ct) {
		UnixArchiveNative.Leaf(leaf); ArgumentNullException.ThrowIfNull(expected);
		lock(Gate) {
			ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested(); VerifyNamespace();
			using(SafeFileHandle current = UnixArchiveNative.ChildDirectory(directory, leaf)) {
				if (LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity.ToString() != expected.Version.Identity)
					throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The source folder was replaced; it was kept.");
			}
			// The flag selects directory removal, and its value differs between macOS and other
			// Unix systems.
			int removeDirectory = UnixArchiveNative.Mac ? 0x80 : 0x200;
			if (RemoveAt(UnixArchiveNative.Fd(directory), leaf, removeDirectory) != 0) {
				int error = Marshal.GetLastPInvokeError();
				// Errno 17, 39 and 66 are treated as "directory not empty", since systems differ
				// in which code they report, and become SourceChanged. Any other errno becomes an
				// IOException that carries its number.
				bool notEmpty = error is 17 or 39 or 66;
				throw notEmpty ? new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The source folder still contains items that were not moved; it was kept.")
					: new IOException("The source folder could not be removed (errno " + error + "); it was kept.");
			}
			// Syncing the parent after removal makes the removed entry durable.
			UnixArchiveNative.SyncDirectory(directory);
		}
	}
	/// <summary>
	/// Removes this stage directory through its public parent's handle, locking the parent's Gate
	/// and then its own. Every lease must already be released (children zero), and
	/// RequirePrivateStageOf rechecks the link and identities first. The name removed is the last
	/// segment of DisplayPath. Failure becomes NeedsReview with the path, so the folder is
	/// retained; removedDirectory is set before the parent sync.
	/// </summary>
	internal void RemoveEmptyPrivateStageDirectory(CancellationToken ct) {
		UnixArchiveDirectory publicParent = privateStageParent ?? throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Only a private stage directory can be removed.");
		lock(publicParent.Gate) lock(Gate) {
			ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested();
			if (children != 0) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Close every object in the private directory first.");
			RequirePrivateStageOf(publicParent);
			string leaf = Path.GetFileName(DisplayPath);
			int removeDirectory = UnixArchiveNative.Mac ? 0x80 : 0x200;
			if (RemoveAt(UnixArchiveNative.Fd(publicParent.Handle), leaf, removeDirectory) != 0)
				throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "LanteZo's private transaction folder could not be removed (errno " + Marshal.GetLastPInvokeError() + "); retain it for review: " + DisplayPath);
			removedDirectory = true;
			UnixArchiveNative.SyncDirectory(publicParent.Handle);
		}
	}
	/// <summary>
	/// Reopening is allowed only from a public directory (no stage parent) and only for names with
	/// the stage prefix. The folder's identity must equal expectedIdentity, it must pass the
	/// edit-directory check for user, and the new instance must share this volume. On success the
	/// handle belongs to the new instance; the catch closes it if any step throws.
	/// </summary>
	internal UnixArchiveDirectory OpenPrivateStageDirectory(string leaf, string expectedIdentity) {
		UnixArchiveNative.Leaf(leaf);
		if(!leaf.StartsWith(".lantezo-archive-stage-", StringComparison.Ordinal) || privateStageParent is not null)
			throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Only a recorded private stage folder of a reviewed archive folder can be reopened.");
		lock(Gate) {
			RequireCapacity(); VerifyNamespace();
			SafeFileHandle child = UnixArchiveNative.ChildDirectory(directory, leaf);
			try {
				if (LanteZo.Core.FileSystem.UnixFiles.Stat(child)?.Identity.ToString() != expectedIdentity) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The recorded private stage folder was replaced; retain it.");
				UnixArchiveNative.RequireEditDirectory(child, user);
				var result = new UnixArchiveDirectory(Path.Combine(DisplayPath, leaf), child, user, this);
				if (result.Volume != Volume) { result.Dispose(); throw UnixArchiveNative.Unavailable(); }
				return result;
			} catch { child.Dispose(); throw; }
		}
	}
	/// <summary>
	/// Opens the name without following a final link. It returns null when the open fails with
	/// errno 2 (no such entry), throws Unavailable for any other open or stat failure, and
	/// otherwise returns the identity. The descriptor is wrapped so it closes on return.
	/// </summary>
	internal LanteZo.Core.FileSystem.FileIdentity? ObserveName(string leaf) {
		UnixArchiveNative.Leaf(leaf);
		lock(Gate) {
			ObjectDisposedException.ThrowIf(disposed, this); VerifyNamespace();
			int result = OpenAtNoFollow(UnixArchiveNative.Fd(directory), leaf, UnixArchiveNative.SafeOpen, 0);
			if(result < 0) { if(Marshal.GetLastPInvokeError() == 2) return null; throw UnixArchiveNative.Unavailable(); }
			using SafeFileHandle handle = new(result, true);
			return LanteZo.Core.FileSystem.UnixFiles.Stat(handle) is { } status ? status.Identity : throw UnixArchiveNative.Unavailable();
		}
	}
	internal bool IsRemovedDirectory { get { lock(Gate) return removedDirectory; } }

	/// <summary>
	/// Pins a public directory by path under the caller's ordinary identity. A supplied sameMountAs
	/// volume is reused only if it still matches the pinned handle; otherwise the volume is
	/// observed afresh. If stat or the volume lookup throws, the pinned handle is closed.
	/// </summary>
	private UnixArchiveDirectory(string path, UnixArchiveVolume? sameMountAs = null) {
		user = UnixArchiveNative.RequireOrdinaryIdentity();
		DisplayPath = path;
		directory = UnixArchiveNative.PinDirectory(path);
		try {
			if (LanteZo.Core.FileSystem.UnixFiles.Stat(directory) is not { } status) throw UnixArchiveNative.Unavailable();
			Identity = status.Identity;
			UnixArchiveVolume observedVolume = sameMountAs is { } expected && expected.Matches(directory) ? expected : UnixArchiveVolume.Observe(directory);
			Volume = observedVolume;
		} catch { directory.Dispose(); throw; }
	}

	/// <summary>
	/// Takes ownership of an already pinned stage handle, records its creator as
	/// privateStageParent, and verifies the namespace and edit rights before returning. The handle
	/// is closed on any failure.
	/// </summary>
	private UnixArchiveDirectory(string path, SafeFileHandle pinned, uint owner, UnixArchiveDirectory creatorParent) {
		user = owner;
		DisplayPath = path;
		directory = pinned;
		privateStageParent = creatorParent;
		try {
			if(LanteZo.Core.FileSystem.UnixFiles.Stat(directory) is not { } status) throw UnixArchiveNative.Unavailable();
			Identity = status.Identity;
			Volume = UnixArchiveVolume.Observe(directory);
			VerifyNamespace();
			UnixArchiveNative.RequireEditDirectory(directory, user);
		} catch { directory.Dispose(); throw; }
	}

	internal static UnixArchiveDirectory Open(string path) => new(path);

	/// <summary>
	/// Opening under the owner's Gate stops the owner from being disposed mid-open, and passing its
	/// volume lets the constructor reuse it when the mount matches.
	/// </summary>
	internal static UnixArchiveDirectory OpenBelow(string path, UnixArchiveDirectory pinnedOwner) {
		ArgumentNullException.ThrowIfNull(pinnedOwner);
		lock(pinnedOwner.Gate) {
			if(pinnedOwner.disposed) throw new ObjectDisposedException(nameof(UnixArchiveDirectory));
			return new(path, pinnedOwner.Volume);
		}
	}

	/// <summary>
	/// The stage name is the prefix plus the nonce's 32 hex digits without hyphens (format "N"); an
	/// empty Guid is rejected. The process identity must still equal user. After creation the code
	/// checks that the new folder is on the same volume, then syncs the new folder and this
	/// directory so both entries persist.
	/// </summary>
	internal UnixArchiveDirectory CreatePrivateStageDirectory(Guid nonce, CancellationToken ct = default) {
		if(nonce == Guid.Empty) throw new ArgumentException("A fresh stage-directory nonce is required.", nameof(nonce));
		lock(Gate) {
			RequireCapacity(); ct.ThrowIfCancellationRequested();
			if(UnixArchiveNative.RequireOrdinaryIdentity() != user) throw UnixArchiveNative.Unavailable();
			VerifyNamespace(); CheckCreationNamespace();
			string leaf = ".lantezo-archive-stage-" + nonce.ToString("N");
			string display = Path.Combine(DisplayPath, leaf); UnixArchiveDirectory? result = null;
			try {
				SafeFileHandle handle = UnixArchiveNative.CreateEditDirectory(directory, leaf, user, ct, DisplayPath);
				result = new(display, handle, user, this);
				if (result.Volume != Volume) throw UnixArchiveNative.Unavailable();
				UnixArchiveNative.SyncDirectory(result.Handle);
				UnixArchiveNative.SyncDirectory(directory);
				return result;
			} catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException or OperationCanceledException) && !exception.Data.Contains("LanteZo.ArchiveNothingCreated")) {
				result?.Dispose();
				throw new UnixArchiveArtifactCreationException(display, exception);
			}
		}
	}

	/// <summary>
	/// Space is reported only when expectedParentIdentity still names this directory. The namespace
	/// is verified before and after the capacity query, so the snapshot belongs to the directory
	/// that was reviewed.
	/// </summary>
	ArchiveSpaceReview IArchiveDestinationSpace.ReviewSpace(string expectedParentIdentity, ArchiveSpaceEstimate estimate, CancellationToken ct) {
		lock(Gate) {
			ObjectDisposedException.ThrowIf(disposed, this); ct.ThrowIfCancellationRequested(); VerifyNamespace();
			if(expectedParentIdentity != Identity.ToString()) throw UnixArchiveNative.Unavailable();
			FileSystemCapacitySnapshot snapshot = FileSystemCapacity.QueryHeldDirectory(directory, Identity.VolumeSerial);
			ct.ThrowIfCancellationRequested(); VerifyNamespace();
			return new ArchiveSpaceReview(expectedParentIdentity, estimate, snapshot);
		}
	}

	internal UnixArchiveFile CreateArtifact(Guid nonce, UnixArchiveArtifactKind kind, long maximumLength)
		=> CreateArtifact(ReserveArtifact(nonce, kind, maximumLength));

	/// <summary>
	/// Validates the nonce, kind and size bound, then records a reservation bound to this
	/// directory's path and identity, plus the parent identity for a stage directory; nothing is
	/// created yet.
	/// </summary>
	internal ArchiveArtifactReservation ReserveArtifact(Guid nonce, UnixArchiveArtifactKind kind, long maximumLength) {
		if(nonce == Guid.Empty || !Enum.IsDefined(kind)) throw new ArgumentException("Invalid Unix archive artifact scope.");
		Limit(kind, maximumLength);
		lock(Gate) { RequireCapacity(); VerifyNamespace(); return new(this, nonce, (ArchiveArtifactKind)kind, DisplayPath, Identity.ToString(), maximumLength, privateStageParent?.Identity.ToString()); }
	}

	/// <summary>
	/// The reservation is claimed against this instance before any file exists. The created file is
	/// adopted as a private, writable artifact, and any failure during adoption is wrapped with the
	/// full path of the created file.
	/// </summary>
	internal UnixArchiveFile CreateArtifact(ArchiveArtifactReservation reservation) {
		ArgumentNullException.ThrowIfNull(reservation);
		lock(Gate) {
			RequireCapacity(); VerifyNamespace(); reservation.Claim(this);
			string leaf = reservation.LeafName;
			SafeFileHandle created = UnixArchiveNative.Create(directory, Path.Combine(DisplayPath, leaf), leaf);
			try { return Adopt(created, leaf, reservation.MaximumLength, true, true, null, (UnixArchiveArtifactKind)reservation.Kind); }
			catch (Exception exception) { throw new UnixArchiveArtifactCreationException(Path.Combine(DisplayPath, leaf), exception); }
		}
	}

	internal UnixArchiveFile OpenSource(string leaf, long maximumLength = 80L * 1024 * 1024 * 1024)
		=> OpenExisting(leaf, maximumLength, null);

	internal void CaptureSource(ArchiveCapturedInputs inputs, int id, string leaf, CancellationToken ct) {
		ArgumentNullException.ThrowIfNull(inputs);
		UnixArchiveNative.Leaf(leaf);
		// Captured sources use an 8 GiB bound, tighter than the 80 GiB default of OpenSource.
		inputs.Capture(id, () => OpenSource(leaf, 8L * 1024 * 1024 * 1024), ct);
	}

	/// <summary>
	/// The size bound follows the artifact kind: 80 GiB for Stage, 128 MiB otherwise. The stored
	/// identity must then match.
	/// </summary>
	internal UnixArchiveFile OpenRecoveryArtifact(string leaf, LanteZo.Core.FileSystem.FileIdentity expected, UnixArchiveArtifactKind kind, long maximumLength) {
		if(!Enum.IsDefined(kind)) throw new ArgumentException("Invalid artifact kind.");
		Limit(kind, maximumLength);
		return OpenExisting(leaf, maximumLength, expected);
	}

	/// <summary>
	/// Also applies the Stage bound, so maximumLength never exceeds 80 GiB here. A non-null
	/// expected makes the file an artifact that gets the privacy check; without it the file is a
	/// plain read-only source.
	/// </summary>
	private UnixArchiveFile OpenExisting(string leaf, long maximumLength, LanteZo.Core.FileSystem.FileIdentity? expected) {
		UnixArchiveNative.Leaf(leaf);
		Limit(UnixArchiveArtifactKind.Stage, maximumLength);
		lock(Gate) {
			RequireCapacity(); VerifyNamespace();
			return Adopt(UnixArchiveNative.Child(directory, leaf, expected is not null), leaf, maximumLength, expected is not null, false, expected);
		}
	}

	/// <summary>
	/// Takes ownership of held. It must be regular, within maximumLength, equal to expected when
	/// one is given, and private for an artifact. The namespace and the leaf's binding are then
	/// rechecked before the lease is counted. An oversize file is BudgetExceeded, other mismatches
	/// throw Unavailable, and any exception closes held.
	/// </summary>
	private UnixArchiveFile Adopt(SafeFileHandle held, string leaf, long maximumLength, bool artifact, bool writable, LanteZo.Core.FileSystem.FileIdentity? expected = null, UnixArchiveArtifactKind? createdKind = null) {
		try {
			if(LanteZo.Core.FileSystem.UnixFiles.Stat(held) is not { } status) throw UnixArchiveNative.Unavailable();
			if(!status.IsRegular) throw UnixArchiveNative.Unavailable();
			if(status.Size is < 0 || status.Size > maximumLength) throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded, "The Unix archive file exceeds its physical bound.");
			if(expected is { } wanted && status.Identity != wanted) throw UnixArchiveNative.Unavailable();
			if(artifact) UnixArchiveNative.RequirePrivate(held, user);
			VerifyNamespace(); RequireName(leaf, status.Identity);
			var value = new UnixArchiveFile(this, held, leaf, status.Identity, maximumLength, artifact, writable, createdKind);
			children++;
			return value;
		} catch { held.Dispose(); throw; }
	}

	/// <summary>
	/// Reopening DisplayPath detects a path that was renamed or replaced, and the held descriptor's
	/// stat detects a change of the object itself. Both must equal Identity, and the volume must
	/// still match.
	/// </summary>
	internal void VerifyNamespace() {
		using SafeFileHandle current = UnixArchiveNative.PinDirectory(DisplayPath);
		if(LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity != Identity) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The archive destination directory changed; retain its artifacts.");
		if(LanteZo.Core.FileSystem.UnixFiles.Stat(directory)?.Identity != Identity) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The archive destination directory changed; retain its artifacts.");
		if(!Volume.Matches(directory)) throw UnixArchiveNative.Unavailable();
	}

	/// <summary>
	/// Reopens the name and compares identities to confirm the leaf still binds the object being
	/// handed out; the fresh handle closes on return.
	/// </summary>
	internal void RequireName(string leaf, LanteZo.Core.FileSystem.FileIdentity identity) {
		using SafeFileHandle fresh = UnixArchiveNative.Child(directory, leaf, false);
		if(LanteZo.Core.FileSystem.UnixFiles.Stat(fresh) is not { } status || status.Identity != identity) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The archive name identifies a different object; retain both objects.");
	}

	internal void CheckPrivate(SafeFileHandle held) => UnixArchiveNative.RequirePrivate(held, user);
	internal void CheckPrivateWorking(SafeFileHandle held) => UnixArchiveNative.RequirePrivateWorking(held, user);
	internal UnixArchiveDirectory? PrivateStageParent => privateStageParent;
	/// <summary>
	/// Duplicates the caller's descriptor so the caller keeps its own handle. The duplicate must be
	/// regular with the given identity and is counted as a read-only, non-artifact lease.
	/// </summary>
	internal UnixArchiveFile AdoptMovedStage(SafeFileHandle stage, string leaf, LanteZo.Core.FileSystem.FileIdentity identity, long maximumLength) {
		UnixArchiveNative.Leaf(leaf);
		lock(Gate) {
			RequireCapacity(); SafeFileHandle duplicate = UnixArchiveNative.Duplicate(stage);
			try {
				if(LanteZo.Core.FileSystem.UnixFiles.Stat(duplicate) is not { IsRegular: true } status || status.Identity != identity) throw UnixArchiveNative.Unavailable();
				RequireName(leaf, identity); var file = new UnixArchiveFile(this, duplicate, leaf, identity, maximumLength, false, false, null); children++; return file;
			} catch { duplicate.Dispose(); throw; }
		}
	}
	internal void CheckCreationNamespace() => UnixArchiveNative.RequireCreationDirectory(directory, user);
	/// <summary>
	/// Returns null when the leaf is absent or the archive may be changed; otherwise it returns a
	/// user-facing reason why the archive is read-only. The reasons are a link or non-regular file,
	/// a size over 80 GiB, inadmissible metadata, a group the user cannot keep, or a macOS deny
	/// ACL. Only UnsupportedFeature is turned into a message; other ArchiveWriteException reasons
	/// propagate.
	/// </summary>
	internal string? ProbeExisting(string leaf) {
		UnixArchiveNative.Leaf(leaf);
		lock(Gate) {
			if(disposed) throw new ObjectDisposedException(nameof(UnixArchiveDirectory));
			if(LanteZo.Core.FileSystem.UnixFiles.StatChild(directory, leaf) is not { } status) return null;
			if(status.IsLink || !status.IsRegular) return "This archive is a symbolic link or not an ordinary file, which LanteZo does not change.";
			if(status.Size > 80L * 1024 * 1024 * 1024) return "This archive is larger than LanteZo changes (80 GiB), so its members are read-only here. Copy (extract) what you need with F5.";
			using SafeFileHandle handle = UnixArchiveNative.Child(directory, leaf, false);
			ArchiveUnixOuterMetadata metadata = ArchiveUnixOuterMetadata.Capture(handle);
			try { ArchiveUnixUpdateMetadata.RequireAdmissible(metadata, UnixArchiveNative.GetEuid()); }
			catch(ArchiveWriteException exception) when(exception.Reason == ArchiveWriteReason.UnsupportedFeature) { return exception.Message; }
			if(!KeepsGroup(metadata.Native.Group)) return "This archive's group cannot be kept by the current user, so it is read-only here.";
			// A macOS ACL is invisible to mode bits, so a deny entry is checked separately.
			return UnixArchiveNative.Mac && UnixArchiveFile.MacAclHasDeny(UnixArchiveNative.Fd(handle))
				? "This archive has a macOS access-control entry that denies some access. LanteZo cannot replace it safely, so it is read-only here."
				: null;
		}
	}
	/// <summary>
	/// On macOS, current is the directory's group, since there a new file takes its group from the
	/// directory; elsewhere it is the effective gid. A different group passes only if MayGiveGroup
	/// allows it.
	/// </summary>
	internal bool KeepsGroup(uint group)
	{
		uint current = UnixArchiveNative.Mac ? ArchiveUnixOuterMetadata.CaptureDirectory(directory).Native.Group : UnixArchiveNative.GetEgid();
		return group == current || UnixArchiveNative.MayGiveGroup(group);
	}
	/// <summary>
	/// Accepts only a stage whose recorded parent is this very publicParent object, with the same
	/// volume and user. DisplayPath's directory must equal the parent path and the name must carry
	/// the prefix. Looking the name up through the parent's handle must yield this identity, and
	/// edit rights must still hold.
	/// </summary>
	internal void RequirePrivateStageOf(UnixArchiveDirectory publicParent) {
		if (!ReferenceEquals(privateStageParent, publicParent) || Volume != publicParent.Volume || user != publicParent.user) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The private stage directory is not a child of this reviewed archive destination.");
		VerifyNamespace(); publicParent.VerifyNamespace();
		string leaf = Path.GetFileName(DisplayPath);
		if (Path.GetDirectoryName(DisplayPath) != publicParent.DisplayPath || !leaf.StartsWith(".lantezo-archive-stage-", StringComparison.Ordinal)) throw UnixArchiveNative.Unavailable();
		using SafeFileHandle current = UnixArchiveNative.ChildDirectory(publicParent.Handle, leaf);
		if (LanteZo.Core.FileSystem.UnixFiles.Stat(current)?.Identity != Identity) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The private archive stage directory changed; retain both namespaces.");
		UnixArchiveNative.RequireEditDirectory(directory, user);
	}

	/// <summary>
	/// Leases are capped at 16 per directory; a disposed instance throws first.
	/// </summary>
	private void RequireCapacity() { ObjectDisposedException.ThrowIf(disposed, this); if(children >= 16) throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded, "Too many Unix archive file leases are open in this directory."); }
	/// <summary>
	/// Stage files may reach 80 GiB and other kinds 128 MiB, so a 200 MiB bound for a non-stage
	/// kind throws.
	/// </summary>
	private static void Limit(UnixArchiveArtifactKind kind, long maximum) {
		if(maximum < 0 || maximum > (kind == UnixArchiveArtifactKind.Stage ? 80L * 1024 * 1024 * 1024 : 128L * 1024 * 1024))
			throw new ArgumentOutOfRangeException(nameof(maximum));
	}
	/// <summary>
	/// After Dispose, the release that brings children to zero closes the directory handle.
	/// </summary>
	internal void ReleaseChild() { children--; if(disposed && children == 0) directory.Dispose(); }

	/// <summary>
	/// If leases remain open, closing the handle is deferred to the last ReleaseChild.
	/// </summary>
	public void Dispose() { lock(Gate) { if(disposed) return; disposed = true; if(children == 0) directory.Dispose(); } }
	/// <summary>
	/// Guards children, disposed and removedDirectory along with the namespace checks; stage
	/// removal takes the parent's Gate before this one.
	/// </summary>
	internal readonly object Gate = new();
	private bool removedDirectory;
	private readonly SafeFileHandle directory;
	private readonly UnixArchiveDirectory? privateStageParent;
	private readonly uint user;
	/// <summary>
	/// Number of outstanding file leases.
	/// </summary>
	private int children;
	private bool disposed;
	internal string DisplayPath { get; }
	internal LanteZo.Core.FileSystem.FileIdentity Identity { get; }
	internal UnixArchiveVolume Volume { get; }
	internal SafeFileHandle Handle => directory;

	/// <summary>
	/// When the name is absent, the namespace is verified again so that null means "absent in this
	/// directory" rather than "path changed". Otherwise the file is adopted as a read-only,
	/// non-artifact lease under the Stage bound.
	/// </summary>
	internal UnixArchiveFile? OpenSavedCopyOrAbsent(string leaf, long maximumLength) {
		UnixArchiveNative.Leaf(leaf);
		Limit(UnixArchiveArtifactKind.Stage, maximumLength);
		lock(Gate) {
			RequireCapacity(); VerifyNamespace();
			SafeFileHandle? held = UnixArchiveNative.ChildOrAbsent(directory, leaf);
			if(held is null) { VerifyNamespace(); return null; }
			// Adopt rereads type, size and identity from the held descriptor.
			return Adopt(held, leaf, maximumLength, false, false);
		}
	}
}

internal sealed partial class UnixArchiveArtifactCreationException : IOException {
	internal string RetainedPath { get; }
}
