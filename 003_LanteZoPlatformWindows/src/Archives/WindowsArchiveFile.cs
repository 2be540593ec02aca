using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>
/// One file bound to an already-held parent folder and to its own held handle: the Windows
/// counterpart of Core's Unix archive file. Every operation revalidates the folder and the file's
/// identity through the handles instead of resolving a path again. Length, SetLength, reads and
/// writes use the held handle; names change only by a no-replace rename of the held object.
/// </summary>
internal sealed class WindowsArchiveFile : HeldArchiveStream, IArchiveCreatePublicationStage, IArchiveRetainedStage,
    IArchiveRetainedArtifact, IArchiveRetainedFile, IArchiveContentUpdateStage, IArchiveContentUpdateSource,
    IArchiveOwnedCleanupFile, LanteZo.Core.Edit.IEditSaveCopyPublicationStage, LanteZo.Core.Edit.IEditSaveCopyStage,
    LanteZo.Core.Edit.IEditSaveCopyReceiptStage, LanteZo.Core.Edit.IEditSaveCopyInspection
{
    /// <summary>
    /// Refusal text passed to every EFS check on the update route: BindUpdateSource,
    /// HoldClearUpdateInput, RequireClearUpdateSource, ReserveContentSnapshot and
    /// BeginContentTransaction.
    /// </summary>
    internal const string UpdateRefusal =
        "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.";
    /// <summary>
    /// Refusal text for the packing route, used when a file is bound as a packing input and again
    /// before a captured source is deleted.
    /// </summary>
    internal const string PackingRefusal =
        "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.";
    /// <summary>
    /// NT status that NtFile calls return when the named stream does not exist; ReadOrigin turns it
    /// into an absent origin and WriteOrigin treats it as nothing to remove. The cast is unchecked
    /// because the literal exceeds int.MaxValue.
    /// </summary>
    private const int StatusObjectNameNotFound = unchecked((int)0xC0000034);
    /// <summary>
    /// The folder whose Gate locks every member here, whose Handle anchors all name-relative opens
    /// and renames, and whose ReleaseChild is called exactly once when this object is disposed or
    /// deleted.
    /// </summary>
    private readonly WindowsArchiveDirectory parent;
    /// <summary>
    /// True for private transaction objects; sealing, renaming, cleanup review, discard and
    /// edit-stage binding require it, while packing and captured-source deletion require it to be
    /// false.
    /// </summary>
    private readonly bool artifact;
    private readonly bool createdWritable;
    /// <summary>
    /// Adds DELETE access when the handle is reopened as an update source, and is required before a
    /// captured source may be deleted.
    /// </summary>
    private readonly bool mayRename;
    /// <summary>
    /// Kind the artifact was reserved as; it is compared with the reservation and decides which
    /// claim (rebuild, evidence, snapshot, saved copy, receipt) is allowed. It stays null when the
    /// constructor is not given a kind.
    /// </summary>
    private readonly WindowsArchiveArtifactKind? createdKind;
    /// <summary>
    /// Set by BeginRebuild and never cleared; evidence claims need a non-Stage kind and rebuild
    /// needs Stage, so at most one of this and evidenceClaimed ends up true.
    /// </summary>
    private bool rebuildClaimed;
    private bool evidenceClaimed;
    /// <summary>
    /// Set only by SealForVerification; PrepareOutput refuses any output stage without it.
    /// </summary>
    private bool verificationSealed;
    /// <summary>
    /// Set before the snapshot copy starts, so a copy that fails midway cannot be retried into the
    /// same artifact.
    /// </summary>
    private bool snapshotWritten;
    /// <summary>
    /// Set immediately after a successful rename; it blocks every fresh-stage check, IsSealedStage
    /// and another claim, and is required by the post-publication reviews.
    /// </summary>
    private bool namespaceChanged;
    /// <summary>
    /// Set once BindUpdateSource has swapped in the reopened handle; update-source operations
    /// refuse to run without it.
    /// </summary>
    private bool updateSource;
    /// <summary>
    /// Set by DeleteExact; from then on Live throws NeedsReview instead of ObjectDisposedException.
    /// </summary>
    private bool removed;
    /// <summary>
    /// Set by BindEditSaveCopyArtifact; the saved-copy metadata and name reviews require it.
    /// </summary>
    private bool saveCopyBound;
    /// <summary>
    /// Set before the saved-copy rename is tried and never cleared, so each stage gets one claim
    /// attempt.
    /// </summary>
    private bool saveCopyClaimAttempted;
    /// <summary>
    /// Latest review issued by ReviewSaveCopy; a later review call replaces it, and the claim and
    /// final review accept only this exact instance.
    /// </summary>
    private SaveCopyReview? saveCopyReview;
    /// <summary>
    /// Set by Dispose or DeleteExact; because both set it before releasing, the handle is closed
    /// and ReleaseChild runs once whichever path comes first.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// The base stream receives parent.Gate as its lock, so stream reads and writes serialize with
    /// every operation on sibling files in the same folder; maximum is the byte bound Validate
    /// enforces.
    /// </summary>
    internal WindowsArchiveFile(WindowsArchiveDirectory parent, SafeFileHandle held, string leaf,
        FileIdentity identity, long maximum, bool artifact, bool writable, bool mayRename,
        WindowsArchiveArtifactKind? createdKind = null)
        : base(parent.Gate, held, maximum, writable, "Windows")
    {
        this.parent = parent;
        KnownName = leaf;
        Identity = identity;
        this.artifact = artifact;
        // Sealing clears writable but not this flag, which marks the object as created by this
        // transaction.
        createdWritable = writable;
        this.mayRename = mayRename;
        this.createdKind = createdKind;
    }

    /// <summary>
    /// Fixed at construction and compared with ProtectedHexFile.Identity of the held handle, the
    /// reopened handle, stream handles and transacted handles to prove they all reach the same
    /// object.
    /// </summary>
    internal FileIdentity Identity { get; }
    /// <summary>
    /// Changed only by RenameNoReplace after the rename succeeds; every RequireName check uses it.
    /// </summary>
    internal string KnownName { get; private set; }
    /// <summary>
    /// Used only in messages here; opens always go through parent.Handle and KnownName.
    /// </summary>
    internal string DisplayPath => Path.Combine(parent.DisplayPath, KnownName);

    // ----- sources -----

    /// <summary>
    /// Binds this archive as the source of an in-place update: it must be clear of EFS, and the held
    /// handle is reopened as the very same object with write sharing, so the update's own
    /// transacted writer can open it while this handle keeps the object pinned.
    /// </summary>
    internal void BindUpdateSource()
    {
        lock (parent.Gate)
        {
            Live();
            // A retained snapshot artifact reopened by recovery is bound the same way, read-only.
            if (writable) throw new InvalidOperationException("Only a sealed or existing archive can be an update source.");
            // A second bind returns at once, so the handle is reopened at most one time.
            if (updateSource) return;
            // EFS is checked before any handle is reopened, so a refusal leaves the original
            // handle in place.
            ArchiveOuterEfs.RequireClear(held, UpdateRefusal);
            // GENERIC_READ | READ_CONTROL | SYNCHRONIZE (| DELETE), FILE_SHARE_READ | FILE_SHARE_WRITE,
            // FILE_FLAG_OPEN_REPARSE_POINT.
            nint raw = WindowsFileOperations.ReOpenFile(held.DangerousGetHandle(),
                0x80120000u | (mayRename ? 0x00010000u : 0u), 3u, 0x00200000u);
            // ReOpenFile reports failure as -1; 0 is refused as well, and the Win32 error is read
            // from the last P/Invoke error.
            if (raw == -1 || raw == 0)
                throw new IOException("The archive could not be held for its update.",
                    new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError()));
            // The new SafeFileHandle owns the raw handle, so disposing it closes the handle.
            var reopened = new SafeFileHandle(raw, true);
            // The reopened handle must report the same identity; on mismatch only the new handle
            // is closed and the old one stays held.
            if (ProtectedHexFile.Identity(reopened) != Identity) { reopened.Dispose(); throw Changed(); }
            // The old handle is closed only after the new one is verified, so the object stays
            // open by this process the whole time.
            held.Dispose();
            held = reopened;
            updateSource = true;
        }
    }

    /// <summary>Holds the update input clear of EFS for as long as the returned lease lives.</summary>
    internal IDisposable HoldClearUpdateInput()
    {
        lock (parent.Gate)
        {
            Live();
            if (!updateSource) throw new InvalidOperationException("Bind the update source first.");
            // The lease comes from WindowsFileTransaction.PinSource and lasts until the caller
            // disposes it; the bind check keeps it to the reopened handle.
            return WindowsFileTransaction.PinSource(held, UpdateRefusal);
        }
    }

    internal void RequireClearUpdateSource()
    {
        lock (parent.Gate)
        {
            Live();
            if (!updateSource) throw new InvalidOperationException("Bind the update source first.");
            // EFS is checked again before identity and bound, because protection can be added
            // after the bind.
            ArchiveOuterEfs.RequireClear(held, UpdateRefusal);
            Validate();
        }
    }

    /// <summary>Binds a selected file as an input a new archive packs; EFS-protected inputs are refused.</summary>
    internal void BindPackingSource()
    {
        lock (parent.Gate)
        {
            Live();
            // Fresh artifacts and writable objects are refused, so only existing read-only
            // selections become inputs.
            if (artifact || writable) throw new InvalidOperationException("Only an existing file can be packed.");
            ArchiveOuterEfs.RequireClear(held, PackingRefusal);
            Validate();
        }
    }

    // ----- facts -----

    internal WindowsArchiveOuterMetadata CaptureOuterMetadata(CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Live();
            if (writable) throw new InvalidOperationException("Seal the private artifact before reviewing metadata.");
            // Validate runs first, so identity and the byte bound hold before any metadata is
            // read, and its link count goes into the metadata.
            var links = Validate().Links;
            ct.ThrowIfCancellationRequested();
            var origin = ReadOrigin(ct);
            // The metadata combines identity, basic info, attributes, security, origin and link
            // count; its Digest is the single value later compared to detect any outer change.
            return new WindowsArchiveOuterMetadata(Identity, NtFile.GetBasic(held), NtFile.GetBasic(held).FileAttributes,
                WindowsArchiveNative.ReadOuterSecurity(held), origin, links);
        }
    }

    internal ArchiveObjectVersion CaptureVersion(CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Live();
            if (writable) throw new InvalidOperationException("Seal the private artifact before reviewing its version.");
            // The first capture also refuses a writable object, so a version is taken only for
            // read-only objects.
            var before = CaptureOuterMetadata(ct);
            var (length, _) = Validate();
            // Exactly the validated length is hashed; a shorter read throws Changed inside Hash.
            var sha256 = Hash(held, length, ct);
            // Comparing the digests taken before and after hashing catches metadata changes made
            // while the bytes were being read.
            if (Validate().Length != length || CaptureOuterMetadata(ct).Digest != before.Digest) throw Changed();
            // A version is the identity string, the hashed length and the uppercase hex SHA-256.
            return new ArchiveObjectVersion(Identity.ToString(), length, sha256);
        }
    }

    /// <summary>Requires the legacy edit file to hold only its data of that length and the given origin.</summary>
    internal void ReviewLegacyStreams(long length, ArchiveOriginSnapshot origin, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // The file's streams must match the given length and origin; the length is checked
            // again afterwards so a change during the stream review is caught.
            WindowsArchiveNative.RequireCreationStreams(held, length, origin, false);
            if (Validate().Length != length) throw Changed();
        }
    }

    /// <summary>
    /// The download mark is opened by name relative to the held folder, without a transaction, and
    /// must belong to this file's identity.
    /// </summary>
    private ArchiveOriginSnapshot ReadOrigin(CancellationToken ct) =>
        ReadOrigin(parent.Handle, KnownName, Identity, null, ct);

    /// <summary>
    /// Reads the download mark of the named file through its held folder. Only a missing stream
    /// counts as no mark; a stream of another object, or one over 64 KiB, is refused.
    /// </summary>
    private static ArchiveOriginSnapshot ReadOrigin(SafeFileHandle folder, string leaf, FileIdentity identity,
        WindowsFileTransaction? transaction, CancellationToken ct)
    {
        SafeFileHandle stream;
        if (transaction is null)
        {
            // Opens the Zone.Identifier stream of the leaf relative to the folder handle, without
            // resolving a path string.
            int opened = NtFile.TryOpen(folder, leaf + ":Zone.Identifier", 0x80100000u, 7u, 1u, 0x00200040u, out stream);
            // A missing stream is the only case that yields Absent; every other failure status
            // throws.
            if (opened == StatusObjectNameNotFound) { stream.Dispose(); return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier); }
            if (opened < 0) { stream.Dispose(); throw NtFile.Error(opened, "Read the archive's download mark"); }
        }
        else
        {
            // Inside a transaction the open goes through it, so the stream is seen as that
            // transaction sees it, including uncommitted writes.
            stream = transaction.TryOpenHeldChild(folder, leaf + ":Zone.Identifier", 0x80100000u, 1u, out int opened);
            if (opened == StatusObjectNameNotFound) { stream.Dispose(); return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier); }
            if (opened < 0) { stream.Dispose(); throw NtFile.Error(opened, "Read the archive's download mark"); }
        }
        using (stream)
        {
            // A named stream reports its file's identity, so a mismatch means the name now leads
            // to another object.
            if (ProtectedHexFile.Identity(stream) != identity) throw Changed();
            long length = RandomAccess.GetLength(stream);
            // Streams above 64 KiB hit the write budget, which also makes the int cast below
            // exact.
            if (length is < 0 or > 0x10000) throw ArchiveWriteBudget.Limit();
            var value = new byte[(int)length];
            int copied = 0;
            // Reads from the current offset until the buffer is full; a 300-byte mark usually
            // takes one read, but short reads are continued from where they stopped.
            while (copied < value.Length)
            {
                ct.ThrowIfCancellationRequested();
                int n = RandomAccess.Read(stream, value.AsSpan(copied), copied);
                // A zero read before the buffer is full means the stream shrank while being read.
                if (n == 0) throw Changed();
                copied += n;
            }
            // The length is rechecked after reading, so growth during the read is also caught.
            if (RandomAccess.GetLength(stream) != length) throw Changed();
            return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsZoneIdentifier, value);
        }
    }

    private static string Hash(SafeFileHandle handle, long length, CancellationToken ct)
    {
        // Streams the object through a 1 MiB buffer; a 2.5 MiB file is hashed in reads of 1 MiB, 1
        // MiB and 0.5 MiB at offsets 0, 1 MiB and 2 MiB.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long hashed = 0;
        while (hashed < length)
        {
            ct.ThrowIfCancellationRequested();
            // The int cast is exact because the chunk never exceeds the 1 MiB buffer.
            int n = RandomAccess.Read(handle, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - hashed)), hashed);
            if (n == 0) throw Changed(); // truncated under the held handle
            hash.AppendData(buffer.AsSpan(0, n));
            hashed += n;
        }
        // Produces uppercase hex, the same form every version comparison in this file uses.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private ArchiveFileObservation ObserveRetained(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // The folder must still be intact and the name must still lead to the held object
            // before anything is read.
            Live(); parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            // A second hard link would let the bytes change through another name, so only
            // single-link objects are observed.
            if (metadata.LinkCount != 1) throw ArchiveWriteMessages.HardLinked(DisplayPath);
            // The version is hashed between two metadata captures, and both must agree. The name
            // is rechecked after hashing.
            var version = CaptureVersion(ct);
            var revalidated = CaptureOuterMetadata(ct);
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            if (metadata.Digest != revalidated.Digest) throw Changed();
            // The observation is built from the later metadata capture, which is the one proven
            // equal to the first.
            return Observation(parent, KnownName, version, revalidated);
        }
    }

    /// <summary>
    /// A file's member mode follows its read-only attribute (0444 or 0644); its DOS attributes keep
    /// read-only, hidden, system and archive.
    /// </summary>
    private static ArchiveFileObservation Observation(WindowsArchiveDirectory folder, string leaf,
        ArchiveObjectVersion version, WindowsArchiveOuterMetadata metadata)
    {
        // The modification time stays null when the stored file time cannot be represented.
        ArchiveTimestamp? modified = null;
        // FromFileTimeUtc throws for file times outside its range, and the timestamp conversion
        // may reject a value as UnsupportedFeature; both leave modified null instead of failing
        // the observation.
        try { modified = new DateTimeOffset(DateTime.FromFileTimeUtc(metadata.LastWriteTime), TimeSpan.Zero); }
        catch (ArgumentOutOfRangeException) { }
        catch (ArchiveWriteException e) when (e.Reason == ArchiveWriteReason.UnsupportedFeature) { }
        // Attributes 0x21 (read-only and archive) give mode 0x124 and DosAttributes 0x21;
        // attributes 0x220 give mode 0x1A4, DosAttributes 0x20 and a sparse main stream.
        return new ArchiveFileObservation(version, folder.Identity.ToString(), leaf, metadata.Digest, metadata.Origin,
            modified, (metadata.Attributes & 1u) != 0 ? 0x124 : 0x1A4)
        { DosAttributes = (int)(metadata.Attributes & 0x27u), HasSparseMainStream = (metadata.Attributes & 0x200u) != 0 };
    }

    // ----- retained file -----

    string IArchiveRetainedFile.ObjectIdentity => Identity.ToString();

    /// <summary>
    /// Observation always rehashes the content, so it costs a full read of the file.
    /// </summary>
    ArchiveFileObservation IArchiveRetainedFile.Observe(CancellationToken ct) => ObserveRetained(ct);

    void IArchiveRetainedFile.Review(ArchiveFileObservation expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Compares the full observation, content hash included, with the expected one.
        if (!ObserveRetained(ct).Matches(expected)) throw Changed();
    }

    void IArchiveRetainedFile.ReviewMetadata(ArchiveFileObservation expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            if (metadata.LinkCount != 1) throw ArchiveWriteMessages.HardLinked(DisplayPath);
            // Reuses the expected version instead of rehashing, so only identity, length, name,
            // parent, metadata and origin are compared, not the bytes.
            if (expected.Version.Identity != Identity.ToString() || Validate().Length != expected.Version.Length
                || !Observation(parent, KnownName, expected.Version, metadata).Matches(expected))
                throw Changed();
            // The name is checked again after the comparison, so a rename during it is caught.
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
        }
    }

    Stream IArchiveRetainedFile.OpenReadView(ArchiveFileObservation expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            // Besides the metadata review this ties the view to the exact parent and leaf recorded
            // in the observation, and refuses an object that is still writable.
            if (writable || expected.Version.Identity != Identity.ToString()
                || expected.ParentIdentity != parent.Identity.ToString() || expected.LeafName != KnownName
                || Validate().Length != expected.Version.Length
                || !Observation(parent, KnownName, expected.Version, CaptureOuterMetadata(ct)).Matches(expected))
                throw Changed();
            // Each later read rechecks liveness, writability and the reviewed length.
            return new ArchiveRetainedReadStream(expected.Version.Length, (offset, target) =>
            {
                // Each read takes the folder gate, so it cannot interleave with a rename, seal or
                // delete on the same folder.
                lock (parent.Gate)
                {
                    Live(); ct.ThrowIfCancellationRequested();
                    if (writable || Validate().Length != expected.Version.Length) throw Changed();
                    // Reads the held handle at the caller's offset; bytes are hashed only at
                    // review, so later reads rely on the identity and length checks.
                    return RandomAccess.Read(held, target, offset);
                }
            }, () => CanRead);
        }
    }

    // ----- private artifacts -----

    string IArchiveRetainedArtifact.ReviewCreation(ArchiveArtifactReservation reservation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        lock (parent.Gate)
        {
            // Writeable also proves the object is live and has not been sealed.
            Writeable(); ct.ThrowIfCancellationRequested();
            // The fresh artifact must match its reservation exactly and still be empty at 0.
            if (!artifact || !createdWritable || createdKind != (WindowsArchiveArtifactKind)reservation.Kind
                || namespaceChanged || rebuildClaimed || evidenceClaimed || maximum != reservation.MaximumLength
                || KnownName != reservation.LeafName || parent.Identity.ToString() != reservation.ParentIdentity
                || Validate().Length != 0 || position != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "The fresh stage differs from its reserved native creation scope.");
            // After the field checks, the folder, the name binding and privacy of the held handle
            // are confirmed; the returned identity string is what the reservation is bound to.
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            return Identity.ToString();
        }
    }

    Stream IArchiveRetainedArtifact.BeginEvidence(ArchiveArtifactReservation reservation, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            ((IArchiveRetainedArtifact)this).ReviewCreation(reservation, ct);
            // Stage artifacts are reserved for rebuilding; evidence needs a non-Stage kind such as
            // a manifest.
            if (createdKind == WindowsArchiveArtifactKind.Stage)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A manifest or provenance artifact is required.");
            evidenceClaimed = true;
            // The caller writes the evidence through this stream until SealEvidence.
            return this;
        }
    }

    ArchiveFileObservation IArchiveRetainedArtifact.SealEvidence(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // A renamed artifact or one never claimed for evidence cannot be sealed here.
            if (!evidenceClaimed || createdKind == WindowsArchiveArtifactKind.Stage || namespaceChanged)
                throw new InvalidOperationException("The native artifact was not claimed for evidence writing.");
            var version = Seal(ct);
            var observed = ObserveRetained(ct);
            // The version from sealing must equal the version from the fresh observation, so
            // nothing changed between them.
            if (version != observed.Version) throw Changed();
            return observed;
        }
    }

    void IArchiveRetainedArtifact.StopWrites()
    {
        // Only clears writable, without flushing or hashing; Seal then fails through Writeable, so
        // an artifact stopped here is never sealed.
        lock (parent.Gate) writable = false;
    }

    Stream IArchiveRetainedStage.BeginRebuild(long exactMaximumLength, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Writeable(); ct.ThrowIfCancellationRequested();
            // The stage must be fresh, unclaimed and empty, and its bound must equal the reviewed
            // output length exactly, so the rebuild can be at most that long.
            if (!artifact || !createdWritable || createdKind != WindowsArchiveArtifactKind.Stage || namespaceChanged
                || rebuildClaimed || maximum != exactMaximumLength || Validate().Length != 0 || position != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "A fresh empty stage with the exact reviewed output bound is required.");
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // Claimed after every check passes, so a refused request leaves the stage claimable.
            rebuildClaimed = true;
            return this;
        }
    }

    ArchiveFileObservation IArchiveRetainedStage.SealForVerification(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // Only a claimed stage is sealed here, and Seal rejects one already sealed, so
            // verification happens once.
            if (!rebuildClaimed) throw new InvalidOperationException("The native stage was not claimed for rebuilding.");
            var version = Seal(ct);
            var observed = ObserveRetained(ct);
            // Ties the sealed version to a full observation taken after sealing.
            if (observed.Version != version) throw Changed();
            // Only a stage sealed through this path may publish or feed an update.
            verificationSealed = true;
            return observed;
        }
    }

    /// <summary>Stops writes, flushes the bytes to disk and captures the version.</summary>
    internal ArchiveObjectVersion Seal(CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Writeable();
            // Writing is switched off before any check, so a failed seal still leaves the object
            // read-only.
            writable = false;
            // Cancellation after this point still leaves the object read-only.
            ct.ThrowIfCancellationRequested();
            // Identity, bound and privacy are checked before the flush, so only the expected
            // object is flushed.
            Validate(); parent.CheckPrivate(held);
            // The flush comes before hashing, so the version describes bytes already written to
            // disk.
            WindowsArchiveNative.Flush(held);
            // CaptureVersion refuses writable objects, which is one reason writable must be
            // cleared first.
            return CaptureVersion(ct);
        }
    }

    // ----- new-file publication -----

    ArchiveFileObservation IArchiveCreatePublicationStage.ApplyCreationOrigin(ArchiveFileObservation sealedStage,
        ArchiveOriginSnapshot required, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // The required origin must be one this creation path can apply before anything is
            // checked on the file.
            ArchiveCreationOrigin.RequireSupported(required);
            // The origin format must be the one NTFS carries: the Zone.Identifier stream.
            if (required.Format != ArchiveOriginFormat.WindowsZoneIdentifier)
                throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                    "The required origin format differs from this platform.");
            // Only this transaction's sealed, unrenamed rebuild stage may receive a creation
            // origin.
            if (!IsSealedStage())
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Creation origin requires the sealed rebuilt stage.");
            ((IArchiveRetainedFile)this).Review(sealedStage, ct);
            // Written directly, not through a transaction; an absent origin removes any existing
            // mark.
            WriteOrigin(parent.Handle, KnownName, Identity, required, null);
            var observed = ObserveRetained(ct);
            // Adding the origin may change only the origin.
            if (observed.Version != sealedStage.Version || observed.ParentIdentity != sealedStage.ParentIdentity
                || observed.LeafName != sealedStage.LeafName || observed.MemberModified != sealedStage.MemberModified
                || observed.MemberMode != sealedStage.MemberMode || observed.Origin.Digest != required.Digest)
                throw Changed();
            // The observation returned carries the new origin and metadata digest, and the caller
            // must use it for the later creation review.
            return observed;
        }
    }

    ArchiveCreatePublicationReview IArchiveCreatePublicationStage.ReviewCreate(ArchiveFileObservation verified,
        string targetLeaf, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live();
            // The target leaf is validated before any state is read, so a bad name fails without
            // side effects.
            WindowsArchiveDirectory.ValidateLeaf(targetLeaf);
            ct.ThrowIfCancellationRequested();
            if (!IsSealedStage())
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Only this transaction's sealed rebuilt private stage can create a new archive.");
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // A target leaf that still has a recovery record is refused.
            parent.RequireRecoveryNameAbsent(targetLeaf);
            var observed = ObserveRetained(ct);
            var metadata = CaptureOuterMetadata(ct);
            ArchiveCreationOrigin.RequireSupported(verified.Origin);
            // The stage must still match the verified observation, including its metadata and
            // origin digests.
            if (!observed.Matches(verified) || metadata.Digest != verified.MetadataDigest
                || metadata.Origin.Digest != verified.Origin.Digest) throw Changed();
            // Extended attributes would be published unseen with the file, so their presence
            // refuses creation.
            if (!WindowsArchiveNative.HasNoExtendedAttributes(held))
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                    "The stage carries extended attributes LanteZo does not publish.");
            // The stage may hold only its data of the verified length and the reviewed origin.
            WindowsArchiveNative.RequireCreationStreams(held, observed.Version.Length, metadata.Origin, false);
            // The witness is written in a fixed order and fixed types starting with the constant
            // 1; any reader of the witness depends on that order, so fields must not be reordered.
            var witness = ArchiveCreationMetadata.EncodeWitness(w =>
            {
                w.Write(1); w.Write(metadata.Identity.ToString()); w.Write(observed.Version.Length);
                w.Write(metadata.CreationTime); w.Write(metadata.LastWriteTime); w.Write(metadata.Attributes);
                w.Write(metadata.LinkCount); w.Write(metadata.OwnerSid); w.Write(metadata.GroupSid);
                w.Write(metadata.DaclProtected); w.Write(metadata.SecurityDescriptor.Length);
                w.Write(metadata.SecurityDescriptor); w.Write((int)metadata.Origin.Format); w.Write((int)metadata.Origin.State);
            });
            // The review keeps the exact metadata, so the claim and the post-publication review
            // compare against what was reviewed.
            return new CreationReview(this, observed, targetLeaf, metadata, witness);
        }
    }

    void IArchiveCreatePublicationStage.ClaimNewName(string leaf, ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // The review must have been issued by this object before its type or target is
            // checked.
            review.RequireIssuer(this);
            // namespaceChanged being false limits the claim to one successful rename, and the leaf
            // must be the one reviewed.
            if (review is not CreationReview valid || namespaceChanged || leaf != review.TargetLeaf) throw Changed();
            RenameNoReplace(leaf, review.Stage.Version, valid.Metadata, ct);
        }
    }

    ArchiveFileObservation IArchiveCreatePublicationStage.ReviewPublished(string leaf,
        ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live();
            review.RequireIssuer(this);
            ct.ThrowIfCancellationRequested();
            // After publication the object must have been renamed to exactly the reviewed leaf and
            // still be read-only.
            if (review is not CreationReview valid || !namespaceChanged || KnownName != leaf
                || leaf != review.TargetLeaf || writable) throw Changed();
            parent.VerifyNamespace(); parent.RequireName(leaf, Identity); parent.CheckPrivate(held);
            var metadata = CaptureOuterMetadata(ct);
            // The metadata digest must equal the one captured at review, so the rename changed
            // nothing but the name.
            if (metadata.Digest != valid.Metadata.Digest) throw Changed();
            var observed = ObserveRetained(ct);
            // The content version must equal the sealed stage's version.
            if (observed.Version != review.Stage.Version) throw Changed();
            return observed;
        }
    }

    /// <summary>Renames the sealed private artifact to a name no object holds, through its held handle.</summary>
    private void RenameNoReplace(string leaf, ArchiveObjectVersion version, WindowsArchiveOuterMetadata metadata,
        CancellationToken ct)
    {
        // The leaf is validated before the gate is taken.
        WindowsArchiveDirectory.ValidateLeaf(leaf);
        lock (parent.Gate)
        {
            Live();
            // Writable objects and non-artifacts are refused.
            if (!artifact || writable) throw new InvalidOperationException("Only a sealed private artifact has namespace authority.");
            // Renaming to the current name would leave the artifact in place, so a different leaf
            // is required.
            if (leaf == KnownName) throw new ArgumentException("A distinct publication name is required.");
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // The version is hashed between two metadata captures that must both equal the
            // reviewed metadata, so nothing changed while the bytes were being read.
            if (version.Identity != Identity.ToString() || metadata.Identity != Identity
                || CaptureOuterMetadata(ct).Digest != metadata.Digest || CaptureVersion(ct) != version
                || CaptureOuterMetadata(ct).Digest != metadata.Digest)
                throw Changed();
            // The bytes are flushed before the name is claimed.
            WindowsArchiveNative.Flush(held);
            ct.ThrowIfCancellationRequested();
            // The rename acts on the held handle with replace off, so it cannot overwrite an
            // object already using the target name.
            try { NtFile.Rename(held, parent.Handle, leaf, replace: false); }
            catch (IOException error) when ((error.HResult & 0xFFFF) is 80 or 183) // file exists
            {
                throw ArchiveWriteMessages.NameTaken(leaf);
            }
            // Updated right after the rename, so later checks and the NeedsReview message use the
            // new name.
            KnownName = leaf;
            namespaceChanged = true;
            // IO and access failures in the checks after the rename become NeedsReview, because
            // the rename already happened; a Changed exception passes through unchanged.
            try
            {
                parent.VerifyNamespace(); parent.RequireName(leaf, Identity); parent.CheckPrivate(held);
                if (CaptureOuterMetadata().Digest != metadata.Digest || CaptureVersion() != version) throw Changed();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The archive rename occurred but requires reconciliation; " +
                    $"retain the held object and both names: {DisplayPath}");
            }
        }
    }

    /// <summary>
    /// True only for a Stage artifact created here, claimed for rebuild, sealed and still under its
    /// private name.
    /// </summary>
    private bool IsSealedStage() => artifact && createdWritable && createdKind == WindowsArchiveArtifactKind.Stage
        && rebuildClaimed && !evidenceClaimed && !writable && !namespaceChanged;

    /// <summary>
    /// Gives the named file exactly the required download mark: the stream is written whole when the
    /// origin is present and removed when it is absent.
    /// </summary>
    private static void WriteOrigin(SafeFileHandle folder, string leaf, FileIdentity identity,
        ArchiveOriginSnapshot required, WindowsFileTransaction? transaction)
    {
        // The download mark is the Zone.Identifier named stream of the leaf, opened relative to
        // the folder.
        string name = leaf + ":Zone.Identifier";
        if (required.State == ArchiveOriginState.Present)
        {
            // GENERIC_WRITE | SYNCHRONIZE | DELETE, FILE_OVERWRITE_IF
            SafeFileHandle stream;
            int opened;
            // With a transaction the open goes through it, so the mark changes only when the
            // transaction commits.
            if (transaction is null) opened = NtFile.TryOpen(folder, name, 0x40110000u, 1u, 5u, 0x00000040u, out stream);
            else stream = transaction.TryOpenHeldChild(folder, name, 0x40110000u, 5u, out opened);
            // The handle is taken into using before the status is checked, so it is disposed on
            // failure too.
            using (stream)
            {
                if (opened < 0) throw NtFile.Error(opened, "Write the archive's download mark");
                // The stream must belong to the same file identity, so a swapped name cannot
                // receive the mark.
                if (ProtectedHexFile.Identity(stream) != identity) throw Changed();
                // Truncating first leaves no stale tail: a 500-byte mark replaced by 200 bytes
                // ends as exactly 200 bytes.
                RandomAccess.SetLength(stream, 0);
                RandomAccess.Write(stream, required.Bytes, 0);
                // The stream is flushed before its handle closes, so the mark is written to disk
                // before the caller continues.
                WindowsArchiveNative.Flush(stream);
            }
            return;
        }
        SafeFileHandle existing;
        int found;
        // For an absent origin the stream is opened only to delete it through its own handle.
        if (transaction is null) found = NtFile.TryOpen(folder, name, 0x00110000u, 7u, 1u, 0x00000040u, out existing);
        else existing = transaction.TryOpenHeldChild(folder, name, 0x00110000u, 1u, out found);
        using (existing)
        {
            // A mark already absent needs no removal.
            if (found == StatusObjectNameNotFound) return;
            if (found < 0) throw NtFile.Error(found, "Remove the archive's download mark");
            if (ProtectedHexFile.Identity(existing) != identity) throw Changed();
            // Deletion goes through the opened handle, so the stream whose identity was just
            // checked is the one removed.
            NtFile.DeleteOpen(existing);
        }
    }

    // ----- cleanup and discard -----

    /// <summary>Checks that this private artifact is still the recorded cleanup artifact in its folder.</summary>
    public void ReviewOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Split the recorded path into folder and leaf: the folder is compared
            // case-insensitively with the parent's display path, the leaf exactly with KnownName;
            // the parent and object identities must also match.
            if (!artifact || writable || destinationParentIdentity != parent.Identity.ToString()
                || Identity.ToString() != expected.Version.Identity || KnownName != Path.GetFileName(expected.Path)
                || !string.Equals(parent.DisplayPath, Path.GetDirectoryName(expected.Path), StringComparison.OrdinalIgnoreCase))
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The recorded artifact is not this transaction's private object; retain it.");
            // Privacy is confirmed before the full observation rehashes the content.
            parent.CheckPrivate(held);
            var observed = ObserveRetained(ct);
            // The version, metadata digest and origin digest must all equal the recorded ones,
            // otherwise the object is kept.
            if (observed.Version != expected.Version || observed.MetadataDigest != expected.MetadataSha256
                || observed.Origin.Digest != expected.OriginSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The recorded artifact changed after it was sealed; retain it.");
        }
    }

    public void DeleteOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // The review and deletion happen under one hold of the gate, so nothing can act on the
            // folder between them.
            ReviewOwnedCleanup(expected, destinationParentIdentity, ct);
            DeleteExact(ct);
        }
    }

    /// <summary>
    /// Destroying is the same as deleting the reviewed artifact.
    /// </summary>
    public void DestroyOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct)
        => DeleteOwnedCleanup(expected, destinationParentIdentity, ct);

    /// <summary>The same review for an artifact reopened by recovery, which this process did not create.</summary>
    internal void ReviewRecoveredCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct)
        => ReviewOwnedCleanup(expected, destinationParentIdentity, ct);

    /// <summary>
    /// Recovered artifacts are deleted by the same checks as owned ones.
    /// </summary>
    internal void DeleteRecoveredCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct)
        => DeleteOwnedCleanup(expected, destinationParentIdentity, ct);

    /// <summary>
    /// Deletes a recorded artifact of an unpublished transaction. A sealed one must still hold the
    /// recorded version; one that was never sealed is removed as long as it is still the private object.
    /// </summary>
    internal void DeleteDiscarded(ArchiveObjectVersion? expected, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Only private transaction artifacts are discarded, never existing files.
            if (!artifact) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "Only a private transaction artifact can be discarded.");
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // A second hard link refuses deletion.
            if (Validate().Links != 1) throw ArchiveWriteMessages.HardLinked(DisplayPath);
            // A null expected version marks an artifact that was never sealed, so only its name,
            // identity and privacy are checked.
            if (expected is not null && (expected.Identity != Identity.ToString() || CaptureVersion(ct) != expected))
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The recorded transaction object changed after it was written; retain it.");
            DeleteExact(ct);
        }
    }

    private void DeleteExact(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The name is rechecked right before the delete, so it still leads to the held object.
        parent.RequireName(KnownName, Identity);
        // Deleted through the held handle, never by path.
        WindowsArchiveNative.DeleteExact(held);
        // removed and disposed are set together, so Dispose later skips a second ReleaseChild and
        // Live reports the removal.
        removed = true;
        disposed = true;
        held.Dispose();
        parent.ReleaseChild();
    }

    /// <summary>
    /// Removes a captured source file a move-into-archive packed: the held object must still match
    /// its captured observation and have one link, and it is deleted through its own handle.
    /// </summary>
    internal void DeleteCapturedSource(ArchiveFileObservation expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Only an existing, read-only object opened with DELETE access can be removed here.
            if (artifact || writable || !mayRename)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Only a reviewed captured source can be removed.");
            // EFS is checked again at deletion time, since protection may have been added after
            // packing.
            ArchiveOuterEfs.RequireClear(held, PackingRefusal);
            // The full observation, content included, must match the one captured at packing,
            // otherwise the source is kept.
            if (!ObserveRetained(ct).Matches(expected))
                throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                    "The captured source changed after it was packed; it was kept.");
            DeleteExact(ct);
        }
    }

    // ----- edit saved copies -----

    /// <summary>Binds a fresh private stage as the one artifact an edit's saved copy is written to.</summary>
    internal void BindEditSaveCopyArtifact()
    {
        lock (parent.Gate)
        {
            Writeable();
            // A fresh empty Stage artifact, unclaimed and unrenamed, is required; because this
            // checks saveCopyBound, a stage can be bound once.
            if (!artifact || !createdWritable || createdKind != WindowsArchiveArtifactKind.Stage || rebuildClaimed
                || evidenceClaimed || namespaceChanged || saveCopyBound || Validate().Length != 0 || position != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A fresh empty private stage is required for a saved copy.");
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // Binding does not claim rebuild; the stage still goes through BeginRebuild and
            // SealForVerification before the saved-copy steps accept it.
            saveCopyBound = true;
        }
    }

    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyInspection.InspectSavedCopy(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            // The observation rehashes the content before the extended-attribute check.
            var observed = ObserveRetained(ct);
            // Extended attributes are refused because the saved copy would not keep them.
            if (!WindowsArchiveNative.HasNoExtendedAttributes(held))
                throw new IOException("The saved copy carries extended attributes LanteZo does not keep.");
            ((IArchiveRetainedFile)this).Review(observed, ct);
            // The second review rehashes and compares with the first observation, so the content
            // stayed the same across the checks.
            return observed;
        }
    }

    void LanteZo.Core.Edit.IEditSaveCopyReceiptStage.FlushReceipt(ArchiveFileObservation expected, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Only a claimed, sealed manifest artifact that was never renamed can be flushed as a receipt.
            if (!artifact || !createdWritable || createdKind != WindowsArchiveArtifactKind.Manifest
                || !evidenceClaimed || rebuildClaimed || writable || namespaceChanged)
                throw SaveCopyChanged();
            ((IArchiveRetainedFile)this).Review(expected, ct);
            parent.CheckPrivate(held);
            // The review before the flush proves the content, and the review after it proves the
            // flush did not change it.
            WindowsArchiveNative.Flush(held); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            ((IArchiveRetainedFile)this).Review(expected, ct);
        }
    }

    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyStage.ApplyEditMetadata(ArchiveFileObservation copied,
        ArchiveFileObservation source, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // The source's modification time must exist and fit in ticks so it can be stored
            // exactly as a file time.
            if (!saveCopyBound || !IsSealedStage() || source.MemberModified is not { } timestamp || !timestamp.FitsTicks)
                throw new IOException("Saved-copy metadata requires this creator-owned sealed private stage and an exact timestamp.");
            ((IArchiveRetainedFile)this).Review(copied, ct);
            // Captured before the write, so creation time, attributes, link count and security can
            // be compared afterwards.
            var before = CaptureOuterMetadata(ct);
            // The download mark is set to the source's origin, removing any existing mark when the
            // source has none.
            WriteOrigin(parent.Handle, KnownName, Identity, source.Origin, null);
            // Only the write time is set; every other time and attribute stays as it was.
            var basic = NtFile.GetBasic(held);
            NtFile.SetBasic(held, new NtFile.BasicInfo
                { LastWriteTime = timestamp.ToDateTimeOffset().UtcDateTime.ToFileTimeUtc() });
            // Flushed before the after-capture, so the reviewed metadata is on disk.
            WindowsArchiveNative.Flush(held);
            var after = CaptureOuterMetadata(ct);
            var observed = ObserveRetained(ct);
            // Every other property must be unchanged; only the origin and the write time may
            // differ, and the content version must equal the copied version.
            if (after.CreationTime != before.CreationTime || after.Attributes != before.Attributes
                || after.LinkCount != before.LinkCount || !after.SecurityDescriptor.SequenceEqual(before.SecurityDescriptor)
                || basic.CreationTime != NtFile.GetBasic(held).CreationTime
                || observed.Version != copied.Version || observed.Origin.Digest != source.Origin.Digest
                || observed.MemberModified != timestamp)
                throw new IOException("The private saved-copy metadata did not survive exact native review.");
            // Privacy, namespace and name are confirmed after the metadata work.
            parent.CheckPrivate(held); parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            return observed;
        }
    }

    LanteZo.Core.Edit.EditSaveCopyNameReview LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ReviewSaveCopy(
        ArchiveFileObservation prepared, string targetLeaf, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // The target must pass both the saved-copy name rule and the Windows leaf rule.
            LanteZo.Core.Edit.EditSaveCopyNames.Validate(targetLeaf);
            WindowsArchiveDirectory.ValidateLeaf(targetLeaf);
            // A review is refused after a claim attempt or for the stage's own name.
            if (!saveCopyBound || !IsSealedStage() || saveCopyClaimAttempted || targetLeaf == KnownName)
                throw SaveCopyChanged();
            parent.VerifyNamespace(); parent.CheckPrivate(held);
            ((IArchiveRetainedFile)this).Review(prepared, ct);
            var metadata = CaptureOuterMetadata(ct);
            // The metadata digest must still equal the prepared one and the modification time must
            // fit in ticks.
            if (metadata.Digest != prepared.MetadataDigest || prepared.MemberModified is not { } timestamp || !timestamp.FitsTicks
                || !WindowsArchiveNative.HasNoExtendedAttributes(held))
                throw SaveCopyChanged();
            // Only this exact review instance can later be claimed.
            return saveCopyReview = new SaveCopyReview(this, prepared, targetLeaf, metadata);
        }
    }

    void LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ClaimSaveCopy(LanteZo.Core.Edit.EditSaveCopyNameReview review,
        CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); review.RequireIssuer(this);
            // Only the stored review instance is accepted; a copy with equal fields fails
            // ReferenceEquals.
            if (review is not SaveCopyReview valid || !ReferenceEquals(saveCopyReview, review) || saveCopyClaimAttempted
                || namespaceChanged) throw SaveCopyChanged();
            ct.ThrowIfCancellationRequested();
            // Set before the rename, so a failed claim cannot be attempted again.
            saveCopyClaimAttempted = true;
            // The rename rechecks version and metadata against the reviewed values before moving
            // the name.
            RenameNoReplace(valid.TargetLeaf, valid.Stage.Version, valid.Metadata, ct);
        }
    }

    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ReviewSavedCopy(
        LanteZo.Core.Edit.EditSaveCopyNameReview review, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); review.RequireIssuer(this); ct.ThrowIfCancellationRequested();
            // After the claim the object must carry exactly the reviewed target name and still be
            // read-only.
            if (review is not SaveCopyReview valid || !ReferenceEquals(saveCopyReview, review) || !saveCopyClaimAttempted
                || !namespaceChanged || writable || KnownName != review.TargetLeaf)
                throw SaveCopyChanged();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            // The metadata digest from review time must survive the rename.
            if (CaptureOuterMetadata(ct).Digest != valid.Metadata.Digest) throw SaveCopyChanged();
            var observed = ObserveRetained(ct);
            if (observed.Version != review.Stage.Version) throw SaveCopyChanged();
            return observed;
        }
    }

    /// <summary>
    /// Carries the reviewed metadata, so ClaimSaveCopy can pass it to RenameNoReplace.
    /// </summary>
    private sealed class SaveCopyReview(WindowsArchiveFile issuer, ArchiveFileObservation stage, string leaf,
        WindowsArchiveOuterMetadata metadata) : LanteZo.Core.Edit.EditSaveCopyNameReview(issuer, stage, leaf)
    {
        internal WindowsArchiveOuterMetadata Metadata { get; } = metadata;
    }

    /// <summary>
    /// Every saved-copy mismatch produces this same IOException.
    /// </summary>
    private static IOException SaveCopyChanged()
        => new("The saved copy's native name, bytes or metadata changed; retain its files and receipts for review.");

    // ----- in-place content update -----

    public ArchiveContentUpdateRecipe Recipe => ArchiveContentUpdateRecipe.WindowsNtfsTransactionalData;

    /// <summary>
    /// Reserves a Snapshot artifact whose bound equals the source's current validated length;
    /// WriteSnapshot later requires that bound to equal the reviewed length.
    /// </summary>
    ArchiveArtifactReservation IArchiveContentUpdateSource.ReserveContentSnapshot(Guid nonce, ArchiveSpaceEstimate prepared,
        CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            if (!updateSource) throw new InvalidOperationException("Bind the update source first.");
            ArchiveOuterEfs.RequireClear(held, UpdateRefusal);
            // The nonce is passed to the folder's reservation for the snapshot artifact.
            return parent.ReserveArtifact(nonce, WindowsArchiveArtifactKind.Snapshot, Validate().Length);
        }
    }

    string IArchiveContentUpdateStage.ReviewContentSnapshotCreation(ArchiveArtifactReservation reservation, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            ((IArchiveRetainedArtifact)this).ReviewCreation(reservation, ct);
            // The creation policy is the private descriptor the snapshot was created with.
            return Convert.ToHexString(SHA256.HashData(WindowsArchiveNative.ReadOwnerDaclSecurity(held)));
        }
    }

    IArchiveContentTransaction IArchiveContentUpdateSource.BeginContentTransaction(ArchiveFileObservation reviewed,
        Guid nonce, TimeSpan timeout, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            if (!updateSource) throw new InvalidOperationException("Bind the update source first.");
            ArchiveOuterEfs.RequireClear(held, UpdateRefusal);
            ((IArchiveRetainedFile)this).Review(reviewed, ct);
            return new ContentTransaction(this, reviewed, nonce, timeout);
        }
    }

    /// <summary>Copies the reviewed original into this fresh snapshot artifact and seals it.</summary>
    private ArchiveFileObservation WriteSnapshot(WindowsArchiveFile original, ArchiveFileObservation reviewed, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Writeable();
            // The snapshot must be fresh, empty and bounded exactly to the reviewed length, so the
            // copy fills it completely.
            if (!artifact || !createdWritable || createdKind != WindowsArchiveArtifactKind.Snapshot || snapshotWritten
                || Validate().Length != 0 || maximum != reviewed.Version.Length)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "A fresh empty snapshot of the original's length is required.");
            // Set before the first write, so a failed copy cannot be repeated into the same
            // snapshot.
            snapshotWritten = true;
            var buffer = new byte[1024 * 1024];
            long copied = 0;
            while (copied < reviewed.Version.Length)
            {
                ct.ThrowIfCancellationRequested();
                // Reads the original through its held handle at the same offset it writes; a 3 MiB
                // original is copied in three 1 MiB chunks.
                int n = RandomAccess.Read(original.held, buffer.AsSpan(0, (int)Math.Min(buffer.Length, reviewed.Version.Length - copied)), copied);
                // A short original means it was truncated after review.
                if (n == 0) throw Changed();
                RandomAccess.Write(held, buffer.AsSpan(0, n), copied);
                copied += n;
            }
            // Sealing flushes and hashes the snapshot, so the comparison below uses bytes already
            // on disk.
            var version = Seal(ct);
            // The snapshot's hash and length must equal the reviewed original's.
            if (version.Sha256 != reviewed.Version.Sha256 || version.Length != reviewed.Version.Length) throw Changed();
            return ObserveRetained(ct);
        }
    }

    /// <summary>
    /// Records the transaction that issued it, alongside the observations of the output and the
    /// original.
    /// </summary>
    private sealed class OutputReview(ContentTransaction issuer, ArchiveFileObservation output, ArchiveFileObservation original)
        : ArchiveContentUpdateReview(output, original)
    {
        internal ContentTransaction Issuer { get; } = issuer;
    }

    /// <summary>
    /// One NTFS transaction that rewrites the archive's data in place: the original is first copied
    /// to the snapshot, then the verified stage's bytes and the required download mark are written
    /// through a transacted handle, and the change becomes visible only at commit.
    /// </summary>
    private sealed class ContentTransaction : IArchiveContentTransaction
    {
        /// <summary>
        /// The update source being rewritten; its held handle keeps the object open while the
        /// transacted handle writes.
        /// </summary>
        private readonly WindowsArchiveFile original;
        /// <summary>
        /// The observation the original is rechecked against before and after the snapshot and
        /// before the output is written.
        /// </summary>
        private readonly ArchiveFileObservation reviewed;
        /// <summary>
        /// Owns the file transaction; commit, rollback and disposal act on it.
        /// </summary>
        private readonly WindowsFileTransaction transaction;
        /// <summary>
        /// Snapshot observation; PrepareOutput requires it, so the snapshot always precedes the
        /// rewrite.
        /// </summary>
        private ArchiveFileObservation? retained;
        /// <summary>
        /// The single output review; Commit and ReviewPublished accept only this instance.
        /// </summary>
        private OutputReview? prepared;
        /// <summary>
        /// Once either is set, no further snapshot, output or commit step is accepted.
        /// </summary>
        private bool committed, rolledBack;

        internal ContentTransaction(WindowsArchiveFile original, ArchiveFileObservation reviewed, Guid nonce, TimeSpan timeout)
        {
            this.original = original;
            this.reviewed = reviewed;
            // The nonce in "N" format gives 32 hex digits without hyphens, making each
            // transaction's name distinct per update.
            transaction = new WindowsFileTransaction("LanteZo archive update " + nonce.ToString("N"), timeout);
            TransactionId = transaction.Id;
        }

        public Guid TransactionId { get; }

        public ArchiveFileObservation RetainOriginal(IArchiveContentUpdateStage snapshot, CancellationToken ct)
        {
            // A snapshot is written at most once per transaction, and not after commit or
            // rollback.
            if (snapshot is not WindowsArchiveFile file || retained is not null || committed || rolledBack)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The snapshot is not this update's private artifact.");
            ((IArchiveRetainedFile)original).Review(reviewed, ct);
            // The original is reviewed before and after the copy, so the snapshot holds bytes that
            // stayed unchanged throughout.
            retained = file.WriteSnapshot(original, reviewed, ct);
            ((IArchiveRetainedFile)original).Review(reviewed, ct);
            return retained;
        }

        public ArchiveContentUpdateReview PrepareOutput(IArchiveContentUpdateStage output, ArchiveVerifiedNativeStage verified,
            ArchiveOriginSnapshot requiredOrigin, CancellationToken ct)
        {
            // The output must be a stage sealed through SealForVerification, and the snapshot must
            // already exist.
            if (output is not WindowsArchiveFile stage || retained is null || prepared is not null || committed || rolledBack
                || !stage.verificationSealed)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The output is not this update's sealed stage.");
            ((IArchiveRetainedFile)stage).Review(verified.Stage, ct);
            ((IArchiveRetainedFile)original).Review(reviewed, ct);
            // The original's folder gate is held while the transacted handle writes, so no other
            // operation on that folder interleaves.
            var folder = original.parent;
            long length = verified.Stage.Version.Length;
            lock (folder.Gate)
            {
                // GENERIC_READ | GENERIC_WRITE | READ_CONTROL | SYNCHRONIZE
                using var target = transaction.OpenHeldChild(folder.Handle, original.KnownName, 0xC0120000u);
                // The transacted handle must reach the same object as the held one.
                if (ProtectedHexFile.Identity(target) != original.Identity) throw Changed();
                var buffer = new byte[1024 * 1024];
                long copied = 0;
                // Copies the stage's bytes over the original at matching offsets through the
                // transacted handle.
                while (copied < length)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = RandomAccess.Read(stage.held, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - copied)), copied);
                    // A short stage read means the sealed stage was truncated.
                    if (n == 0) throw Changed();
                    RandomAccess.Write(target, buffer.AsSpan(0, n), copied);
                    copied += n;
                }
                // Setting the length after the copy trims any old tail: a 5 MiB original replaced
                // by 3 MiB of output ends at exactly 3 MiB.
                RandomAccess.SetLength(target, length);
                WindowsArchiveNative.Flush(target);
                // The download mark is written through the same transaction, so bytes and mark
                // change together at commit.
                WriteOrigin(folder.Handle, original.KnownName, original.Identity, requiredOrigin, transaction);
                // The private output is observed through the transaction, as it will read after commit.
                WindowsArchiveNative.RequireCreationStreams(target, length, requiredOrigin, false);
                // The object seen through the transaction must still be a regular file within the
                // original's bound.
                var links = WindowsArchiveNative.Regular(target, original.maximum, true, false);
                var origin = ReadOrigin(folder.Handle, original.KnownName, original.Identity, transaction, ct);
                var metadata = new WindowsArchiveOuterMetadata(original.Identity, NtFile.GetBasic(target),
                    NtFile.GetBasic(target).FileAttributes, WindowsArchiveNative.ReadOuterSecurity(target), origin, links);
                // Hashes the bytes as the transaction sees them, which must equal the verified
                // stage's hash.
                var version = new ArchiveObjectVersion(original.Identity.ToString(), length, Hash(target, length, ct));
                if (version.Sha256 != verified.Stage.Version.Sha256 || origin.Digest != requiredOrigin.Digest) throw Changed();
                // The review pairs the prepared output observation with the snapshot observation.
                prepared = new OutputReview(this, Observation(folder, original.KnownName, version, metadata), retained);
                return prepared;
            }
        }

        public ArchiveFileObservation Commit(ArchiveContentUpdateReview review, CancellationToken ct)
        {
            // Only the prepared review instance is accepted, once, and not after rollback.
            if (review is not OutputReview valid || !ReferenceEquals(valid, prepared) || committed || rolledBack) throw Changed();
            ct.ThrowIfCancellationRequested();
            // Marked committed before the commit call, so a failed commit can neither be repeated
            // nor rolled back.
            committed = true;
            transaction.Commit("The archive update could not be committed; the original and its snapshot are kept for review.");
            // The original is observed with no cancellation, so the post-commit state is always
            // returned once the commit has succeeded.
            return ((IArchiveRetainedFile)original).Observe(CancellationToken.None);
        }

        public ArchiveFileObservation ReviewPublished(ArchiveContentUpdateReview review, CancellationToken ct)
        {
            // Only valid after commit and only for the review that was prepared.
            if (review is not OutputReview valid || !ReferenceEquals(valid, prepared) || !committed) throw Changed();
            var observed = ((IArchiveRetainedFile)original).Observe(ct);
            // The published state must equal the prepared output in version, metadata digest and
            // origin digest.
            if (observed.Version != valid.PrivateOutput.Version || observed.MetadataDigest != valid.PrivateOutput.MetadataDigest
                || observed.Origin.Digest != valid.PrivateOutput.Origin.Digest) throw Changed();
            return observed;
        }

        public void Rollback()
        {
            // A committed update cannot be rolled back.
            if (committed) throw new InvalidOperationException("A committed archive update cannot be rolled back.");
            // After rollback no further snapshot, output or commit step is accepted.
            rolledBack = true;
            transaction.Dispose();
        }

        /// <summary>
        /// Disposes the transaction whatever state it reached.
        /// </summary>
        public void Dispose() => transaction.Dispose();
    }

    /// <summary>
    /// Carries the reviewed metadata for ClaimNewName, and passes the witness and the NTFS backend
    /// to the base review.
    /// </summary>
    private sealed class CreationReview(WindowsArchiveFile issuer, ArchiveFileObservation stage, string targetLeaf,
        WindowsArchiveOuterMetadata metadata, byte[] witness)
        : ArchiveCreatePublicationReview(issuer, stage, targetLeaf, ArchiveCreationBackend.WindowsNtfs, witness)
    {
        internal WindowsArchiveOuterMetadata Metadata { get; } = metadata;
    }

    // ----- stream -----

    public override bool CanRead { get { lock (parent.Gate) return !disposed && !removed; } }
    /// <summary>
    /// Writing needs the object to be undisposed and still writable; sealing or StopWrites turns it
    /// off.
    /// </summary>
    public override bool CanWrite { get { lock (parent.Gate) return !disposed && writable; } }

    protected override void Dispose(bool disposing)
    {
        lock (parent.Gate)
        {
            // The guard releases the handle and the folder's child count only once, even after
            // DeleteExact.
            if (!disposed)
            {
                disposed = true;
                held.Dispose();
                parent.ReleaseChild();
            }
        }
        // The base dispose runs outside the gate, after this object's own release.
        base.Dispose(disposing);
    }

    /// <summary>The held object must still be this regular file within its byte bound; returns its length and links.</summary>
    private (long Length, uint Links) Validate()
    {
        // The regular-file check with the bound comes first, then identity, then length.
        var links = WindowsArchiveNative.Regular(held, maximum, false, false);
        if (ProtectedHexFile.Identity(held) != Identity) throw Changed();
        var length = RandomAccess.GetLength(held);
        // A length above the bound fails the budget: with maximum 1000, a length of 1001 throws
        // while 1000 passes.
        if (length < 0 || length > maximum) throw Budget();
        return (length, links);
    }

    /// <summary>
    /// The base stream gets its length from the full validation, not from a bare size read.
    /// </summary>
    protected override long ValidatedLength() => Validate().Length;

    /// <summary>
    /// The base stream's privacy check is the folder's check on the held handle.
    /// </summary>
    protected override void CheckPrivate() => parent.CheckPrivate(held);

    /// <summary>
    /// The base stream flushes through the held handle.
    /// </summary>
    protected override void SyncHeld() => WindowsArchiveNative.Flush(held);

    protected override void Live()
    {
        // Disposal is checked first, and removal gives the more specific NeedsReview error.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (removed) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
            "This transaction object's name was removed; it cannot be used again.");
    }

    protected override void Writeable()
    {
        Live();
        // Writes need a live object that has not been sealed or stopped.
        if (!writable) throw new NotSupportedException("The held Windows archive file is read-only.");
    }

    /// <summary>
    /// Every identity, length, hash or metadata mismatch in this file produces this SourceChanged
    /// exception.
    /// </summary>
    private static ArchiveWriteException Changed()
        => new(ArchiveWriteReason.SourceChanged, "The held Windows archive content or metadata changed; retain it for review.");
}
