/*
 * Runs the Windows side of EFS key setup and binds storage paths to the exact objects they name.
 * Paths are opened one component at a time from the volume root, each relative to the parent
 * handle already held. After each open, the parent is re-read so that a rename, reparse point or
 * deletion in between is caught. Volume checks allow only local, fixed NTFS drives, and the volume
 * is identified by its GUID. The EFS review loop asks the user to confirm, runs setup, and keeps
 * asking until a recovery key is chosen and either backed up or declared, or the user cancels.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

sealed partial class WindowsStorageTransforms : IStorageTransforms, IStorageEfsSetup
{
    /// <summary>
    /// Wraps a caller-supplied recovery decision. A null delegate fails here rather than later
    /// inside the job, and the qualification callback goes to EfsJobs unchanged.
    /// </summary>
    internal IStorageTransforms CreateEfsJobCandidate(
        Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval> recoveryDecision,
        Action<StorageAction, bool>? nativeCallReturnedForQualification = null)
    {
        // Storing the checked delegate in a local keeps the null check before construction, so
        // EfsJobs never sees a null decision.
        Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval> decision =
            recoveryDecision ?? throw new ArgumentNullException(nameof(recoveryDecision));
        return new EfsJobs(this, decision, null, null, nativeCallReturnedForQualification);
    }

    /// <summary>
    /// Interactive overload. The decision is ReviewEfsRecovery bound to the given wizard and
    /// provider-owner invokers, and a null return from it means the user declined.
    /// </summary>
    internal IStorageTransforms CreateEfsJobCandidate(
        WindowsEfsKeys.InvokeBackupWizard? invokeWizard = null,
        Action<Action>? invokeProviderOwner = null)
    {
        Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval?> decision =
            (job, sid, consent, ct) => ReviewEfsRecovery(job, sid, consent, ct, invokeWizard, invokeProviderOwner);
        return new EfsJobs(this, decision, invokeWizard, invokeProviderOwner, null);
    }

    /// <summary>
    /// Turns a setup cleanup problem into an Error issue on the job, and does nothing when cleanup
    /// succeeded. The issue path falls back from the retained path to the attempted path, then to a
    /// fixed label.
    /// </summary>
    internal static void RecordSetupCleanupIssue(Job job, StorageEfsSetupResult setup)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(setup);
        StorageProblem? cleanup = setup.CleanupProblem;
        if (cleanup is null) return;
        job.AddIssue(new JobIssue(IssueSeverity.Error, setup.RetainedSetupPath ?? setup.AttemptedSetupPath ?? "EFS setup artifact",
            cleanup.Message, StepOutcome.FailedProcessed)
        {
            Cause = cleanup.Code,
            RequestedAction = "EFS key setup",
            CommittedEffect = "Owned setup artifact retained for review",
            SourceDisposition = "No selected item changed by this setup attempt",
            Certainty = setup.RetainedSetupIdentity is null
                ? "The setup identity could not be retained. Verify the artifact before cleanup."
                : "Captured setup identity: " + setup.RetainedSetupIdentity + ". Verify it before cleanup.",
        });
    }

    /// <summary>
    /// Returns null when the user declines or cancels, throws when the setup evidence is unusable,
    /// and otherwise returns either a declared arrangement or a recorded Windows export.
    /// </summary>
    private StorageEfsRecoveryApproval? ReviewEfsRecovery(
        Job job, string invokerSid, StorageEfsConsent consent, CancellationToken ct,
        WindowsEfsKeys.InvokeBackupWizard? invokeWizard, Action<Action>? invokeProviderOwner)
    {
        string invokerName;
        // The scratch allowance is held only while reading the current token, so the SID check and
        // the display name come from the same identity.
        using (StorageNativeAllowance.RequireCurrent().ClaimScratch())
            using (var current = WindowsIdentity.GetCurrent())
            {
                // Setup would run as whoever is current now, so a SID that differs from the one
                // captured when the job was built stops the job.
                if (current.User?.Value != invokerSid) throw Changed("efs-invoker", "The invoking EFS user changed before setup.");
                invokerName = current.Name;
            }
        // Cancel is the default action and apply-to-all is not offered, so each setup needs its
        // own explicit confirmation.
        Decision confirmation = job.Ask(new ConfirmRequest("Set up EFS",
            $"Windows account {invokerName} ({invokerSid})\n\nWindows may create or enroll an encryption key. That key remains if you cancel later. Setup uses a private empty file and leaves your selected items alone.",
            "", "efs-setup", new[] { DecisionAction.RunStorage, DecisionAction.Cancel })
        {
            ProceedLabel = "Set up EFS…",
            InitialAction = DecisionAction.Cancel,
            OffersApplyToAll = false,
        });
        // An apply-to-all answer is treated as a decline even if it chose RunStorage.
        if (confirmation.Action != DecisionAction.RunStorage || confirmation.ApplyToAll) return null;

        // The setup artifact is kept for review. Interactive mode is on only when a provider owner
        // invoker was supplied.
        StorageEfsSetupResult result = InspectEfsSetup(invokerSid, consent, retainOwnedArtifactForReview: true, ct,
            exactFork: null, interactive: invokeProviderOwner is not null);
        // The cleanup issue is recorded before the cancellation and problem checks, so a retained
        // artifact is reported even when the job then stops.
        RecordSetupCleanupIssue(job, result);
        ct.ThrowIfCancellationRequested();
        if (result.Canceled) return null;
        if (result.Problem is not null) throw new StorageInspectionException(result.Problem);
        StorageEfsAssociationSnapshot association = result.Association
            ?? throw Refuse("efs-setup-association", "Windows did not establish the actual setup key association.");

        // reviewError and selectedCertificate carry across loop passes, so the next prompt shows
        // the last failure and keeps the last chosen certificate.
        string? reviewError = null;
        string? selectedCertificate = null;
        EfsRecoveryProviderAccess providerAccess = new(invokerSid);
        // Each pass rebuilds the option list from the current association snapshot, which a
        // successful key-access check below replaces.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A key is offered only if all of these hold: it belongs to the invoker, its
            // certificate and provider association are present, the association lists the same
            // user and SHA-1, and it is ordinary-compatible or its access can be requested in
            // interactive mode.
            var options = System.Linq.ImmutableArrayExtensions.Where(association.CurrentUserKeys, key =>
                key.InvokerSid == invokerSid && key.CertificatePresent == true &&
                key.ProviderAssociationPresent == true && System.Linq.ImmutableArrayExtensions.Any(
                    association.Users, user => user.Sid == invokerSid && user.CertificateSha1 == key.CertificateSha1) &&
                (key.State == StorageEfsKeyState.OrdinaryCompatible ||
                    (invokeProviderOwner is not null && WindowsEfsKeys.CanRequestKeyAccess(key))))
                .Select(key => new StorageEfsRecoveryKeyOption(
                    key.CertificateSha1, key.Subject, key.State == StorageEfsKeyState.Capi, key.BackupProblem))
                .ToImmutableArray();
            // An empty list is an error rather than a cancel, because the setup key exists but
            // cannot be used.
            if (options.IsEmpty)
                throw Refuse("efs-setup-key-unavailable", "The actual setup key could not be matched to an accessible private key for this account.");
            Decision choice = job.Ask(new StorageEfsRecoveryDecision(invokerName, invokerSid, options, reviewError,
                result.CleanupProblem, result.RetainedSetupPath, selectedCertificate));
            // Only an explicit Cancel returns null. Every other action must name one of the
            // offered certificates.
            if (choice.Action == DecisionAction.Cancel) return null;
            StorageEfsRecoverySelection? selected = choice.EfsRecovery;
            // A certificate outside the offered list, or an apply-to-all answer, counts as no
            // selection and ends the job.
            var selectedKey = choice.ApplyToAll || selected is null
                ? null
                : options.FirstOrDefault(key => key.CertificateSha1 == selected.CertificateSha1);
            if (selectedKey is null)
                throw Refuse("efs-recovery-selection", "Choose a certificate from this job's actual EFS setup association.");
            ct.ThrowIfCancellationRequested();
            selectedCertificate = selectedKey.CertificateSha1;
            // Keys that need provider access must first pass a VerifyEfsKeyAccess round. Backup or
            // declaration is refused until the key has been verified.
            if (selectedKey.RequiresProviderAccess)
            {
                if (choice.Action != DecisionAction.VerifyEfsKeyAccess)
                    throw Refuse("efs-recovery-access", "Verify access to this EFS key before choosing a recovery arrangement.");
                // The key's provider chooses between the CAPI and CNG access paths. Only the CNG
                // path receives the provider-owner invoker.
                StorageEfsKeyProvider provider = association.CurrentUserKeys.First(
                    key => key.InvokerSid == invokerSid && key.CertificateSha1 == selected!.CertificateSha1).Provider;
                StorageEfsKeyEvidence compared = job.RunEfsRecoveryInteraction(() => provider == StorageEfsKeyProvider.CapiBacked
                    ? _efsKeys.AccessReviewedCapiKey(association, selected!.CertificateSha1, selected.OwnerWindow,
                        retainedForReview: true, ct)
                    : _efsKeys.AccessReviewedCngKey(association, selected!.CertificateSha1, selected.OwnerWindow,
                        retainedForReview: true, ct, invokeProviderOwner));
                ct.ThrowIfCancellationRequested();
                // When Record accepts the evidence, the verified key replaces the old one in both
                // the association and the setup result, and the error is cleared. Either way the
                // loop prompts again.
                if (providerAccess.Record(selectedCertificate, compared))
                {
                    association = association with
                    {
                        CurrentUserKeys = association.CurrentUserKeys.Select(key =>
                            key.InvokerSid == invokerSid && key.CertificateSha1 == selectedCertificate ? compared : key).ToImmutableArray(),
                    };
                    result = result with { Association = association };
                    reviewError = null;
                }
                else reviewError = compared.Problem?.Message ?? "Windows could not verify access to this EFS key.";
                continue;
            }

            // Declaring an existing recovery arrangement ends the review straight away, with
            // acknowledgement set.
            if (choice.Action == DecisionAction.DeclareEfsRecoveryArrangement)
            {
                return StorageEfsRecoveryApproval.DeclareArrangement(
                    consent, result, selected!.CertificateSha1, acknowledged: true);
            }
            if (choice.Action != DecisionAction.BackUpEfsCertificate)
                throw Refuse("efs-recovery-action", "Choose a recovery declaration or request the Windows backup wizard.");
            // A known backup precondition problem is shown and the loop asks again, without
            // starting the wizard.
            StorageProblem? refusedPrecondition = selectedKey.BackupProblem;
            if (refusedPrecondition is not null)
            {
                reviewError = refusedPrecondition.Message;
                continue;
            }
            // providerAccess decides the owner invoker used by the backup, based on the access
            // already verified for this certificate.
            WindowsEfsKeys.BackupResult backup = job.RunEfsRecoveryInteraction(() =>
                _efsKeys.BackUpAssociatedCertificate(association, selected!.CertificateSha1, selected.OwnerWindow,
                    retainedForReview: true, ct, invokeWizard,
                    providerAccess.OwnerForBackup(selected.CertificateSha1, invokeProviderOwner)));
            ct.ThrowIfCancellationRequested();
            // Only a completed export produces an approval. A canceled or failed wizard leaves a
            // message and loops back so the user can retry or declare.
            if (backup.Completion is { } completion)
                return StorageEfsRecoveryApproval.RecordWindowsExport(consent, result, completion);
            reviewError = backup.Problem?.Message ?? "Windows canceled the backup. You can retry or declare an existing recovery arrangement.";
        }
    }

    /// <summary>
    /// Reports failures as a Problem instead of throwing. Inspection, access and IO exceptions each
    /// map to their own problem kind and code.
    /// </summary>
    private (StorageEfsAssociationSnapshot? Association, StorageProblem? Problem) ReadBackupAssociation(
        StorageTarget target, string sid, StorageObjectIdentity? expected, CancellationToken ct)
    {
        // Only single files are accepted. Directories are refused with a hint to select individual
        // files.
        if (target.Source.Kind != EntryKind.File)
            return (null, Problem(StorageReasonKind.Unsupported, "efs-backup-file-only",
                "Select individual encrypted files to review their EFS keys."));
        // Capturing the source again must give back the same target, so a path written differently
        // from its captured form is refused.
        if (StoragePaths.Capture(new[] { target.Source })[0] != target)
            return (null, Problem(StorageReasonKind.Unsupported, "target-spelling", "The EFS target does not match its captured original path."));
        try
        {
            using NativePath path = Walk(target.Path, false, ct);
            // When an identity was recorded earlier, the file now at the path must still be that
            // object.
            if (expected is not null && expected != path.LeafFacts.Identity) throw Changed("efs-backup-identity-changed", "The selected file no longer names the originally reviewed object.");
            using NativePath windows = ProtectedWindowsPath(ct);
            StorageEfsAssociationSnapshot association;
            // Re-opens the leaf relative to the parent handle already held, then compares its
            // identity and source facts with those from the walk. The reopened handle is disposed
            // whether or not the read succeeds.
            Action<CancellationToken> validate = reviewCancellation =>
            {
                ProtectedWindowsPath(reviewCancellation).Dispose();
                Held currentLeaf = Open(path.Nodes[^2].Handle.File, path.Nodes[^1].Name, false, false, reviewCancellation);
                NodeFacts currentFacts;
                try { currentFacts = Facts(currentLeaf.File, path.Volume.Binding, reviewCancellation); }
                finally { currentLeaf.Dispose(); }
                if (currentFacts.Identity != path.LeafFacts.Identity || !currentFacts.Source.IsEquivalent(path.LeafFacts.Source))
                    throw Changed("efs-backup-identity-changed", "The selected file changed while LanteZo was reading EFS evidence.");
            };
            // The check runs once before the guards are promoted. The same delegate is also handed
            // to the association reader, which can run it under its own cancellation token.
            validate(ct);
            PromoteEfsGuards(path, target.Path, ct);
            association = WindowsEfsAssociations.Read(EfsApiPath(path, target.Path), path.LeafFacts.Identity, sid, _efsKeys, validate, ct);
            return (association, null);
        }
        catch (StorageInspectionException exception) { return (null, exception.Problem); }
        catch (UnauthorizedAccessException) { return (null, Problem(StorageReasonKind.Denied, "efs-backup-access", "The selected file or its certificate evidence could not be accessed under this Windows account.")); }
        catch (IOException) { return (null, Problem(StorageReasonKind.Failed, "efs-backup-unreadable", "The selected file's certificate evidence could not be checked.")); }
    }

    /// <summary>
    /// Example: "C:\a\b" gives full "C:\a\b", a prefix of 3, parts [a, b] and root "\??\C:\". For
    /// "Volume{…}\x" the prefix is 45, which covers "Volume{", the 36-character GUID, "}" and "\".
    /// </summary>
    private static NativePath Walk(string path, bool reviewLeaf, CancellationToken ct)
    {
        if (!StoragePaths.IsOrdinaryLocalPath(path))
            throw Refuse("path-grammar", "Storage changes require an ordinary local unnamed-stream path.");
        // Removing "\\?\" lets both spellings share the prefix logic below.
        string full = path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        int volumePrefixLength = full.StartsWith("Volume{", StringComparison.OrdinalIgnoreCase) ? 45 : 3;
        var parts = full[volumePrefixLength..].TrimEnd('\\') is { Length: > 0 } tail ? tail.Split('\\') : Array.Empty<string>();
        // The root counts as one level, so at most 63 components fit.
        if (parts.Length + 1 > 64) throw Refuse("depth-limit", "The storage path exceeds the 64-level ancestor/depth limit.");
        if (reviewLeaf && parts.Length == 0) throw Refuse("volume-root", "The volume root cannot be a storage-change target.");
        string volumeRoot = @"\??\" + full[..volumePrefixLength];

        var nodes = new List<Node>(parts.Length + 1);
        try
        {
            // The root is opened unpinned as a directory. Its volume facts supply the binding that
            // every later Facts call must match.
            Held root = Open(null, volumeRoot, true, false, ct);
            VolumeFacts volume;
            try
            {
                volume = Volume(root.File, ct);
                nodes.Add(new Node(root, Facts(root.File, volume.Binding, ct)));
            }
            catch { root.Dispose(); throw; }
            for (int i = 0; i < parts.Length; i++)
            {
                Node parent = nodes[^1];
                // Each component is opened only under a parent that is a directory, is not a
                // reparse point and is not a managed entry.
                if (!parent.Facts.IsDirectory || (parent.Facts.Attributes & 0x400u /* reparse point */) != 0 ||
                    ManagedAttributes(parent.Facts.Attributes))
                    throw Refuse("ancestor-excluded", "A path ancestor is reparse-backed, cloud-managed or unavailable for this storage change.");
                bool leaf = i == parts.Length - 1;
                // Intermediate components are opened as directories. The leaf is opened without
                // the directory flag, and only it is pinned, and only when reviewLeaf is set.
                Held held = Open(parent.Handle.File, parts[i], !leaf, leaf && reviewLeaf, ct);
                try
                {
                    // The parent is read again after the child opens. If its identity, case flags,
                    // pending deletion or reparse state changed in between, the bind is refused.
                    NodeFacts facts = Facts(parent.Handle.File, volume.Binding, ct);
                    if (facts.Identity != parent.Facts.Identity || facts.CaseFlags != parent.Facts.CaseFlags ||
                        facts.DeletePending || (facts.Attributes & 0x400u /* reparse point */) != 0 || ManagedAttributes(facts.Attributes))
                        throw Changed("ancestor-changed", "A path ancestor changed during binding; inspect this selection again.");
                    nodes.Add(new Node(held, Facts(held.File, volume.Binding, ct)) { Name = parts[i] });
                }
                catch { held.Dispose(); throw; }
            }
            // If anything fails, every handle already held is disposed in reverse order. A handle
            // that failed inside the loop was never added and was disposed there.
            return new NativePath(nodes, volume, 0);
        }
        catch { for (int i = nodes.Count - 1; i >= 0; i--) nodes[i].Handle.Dispose(); throw; }
    }

    /// <summary>
    /// A relative open must name exactly one child component. An absolute open (no parent) accepts
    /// a full NT path such as the volume root.
    /// </summary>
    private static Held Open(SafeFileHandle? parent, string name, bool directory, bool pin, CancellationToken ct)
    {
        if (parent is not null && !StoragePaths.IsChildName(name))
            throw Refuse("child-grammar", "A relative storage open must name one exact component.");
        ct.ThrowIfCancellationRequested();
        // Unpinned opens claim a traversal admission that Held releases together with the handle.
        // Pinned opens take none.
        IDisposable? admission = pin ? null : StorageNativeAllowance.RequireCurrent().ClaimTraversal();
        SafeFileHandle? result = null;
        try
        {
            int status = NtFile.TryOpen(parent, name, 0x00100080u /* SYNCHRONIZE | FILE_READ_ATTRIBUTES */,
                pin ? 7u : 3u /* share read/write, plus delete when pinned */,
                1u /* FILE_OPEN */, 0x00200000u /* FILE_OPEN_REPARSE_POINT */ | (directory ? 1u /* FILE_DIRECTORY_FILE */ : 0u),
                out result, 0u, default, parent is not null);
            // A negative NTSTATUS means failure. It maps to Denied or Missing by exception type,
            // to Locked when the HResult low word is 32 or 33, and to Failed otherwise. The
            // problem code carries the status as eight hex digits.
            if (status < 0)
            {
                Exception native = NtFile.Error(status, "Open the exact storage entry");
                StorageReasonKind reason = native is UnauthorizedAccessException ? StorageReasonKind.Denied :
                    native is FileNotFoundException ? StorageReasonKind.Missing :
                    (native.HResult & 0xFFFF) is 32 or 33 ? StorageReasonKind.Locked : StorageReasonKind.Failed;
                throw new StorageInspectionException(Problem(reason, "open-status-" + ((uint)status).ToString("X8"), native.Message), native);
            }
            ct.ThrowIfCancellationRequested();
            return new Held(result, admission);
        }
        catch { result?.Dispose(); admission?.Dispose(); throw; }
    }

    /// <summary>
    /// Reads FILE_BASIC_INFO (attributes after four 8-byte times, at offset 32) and
    /// FILE_STANDARD_INFO (end of file at 8, links at 16, delete-pending at 20, directory at 21).
    /// It also reads FILE_ID_INFO (volume serial, then a 16-byte file id), and checks the handle's
    /// volume binding.
    /// </summary>
    private static NodeFacts Facts(SafeFileHandle file, string binding, CancellationToken ct)
    {
        Span<byte> basic = stackalloc byte[40], standard = stackalloc byte[24], id = stackalloc byte[24];
        Query(file, 0 /* FileBasicInfo */, basic, ct); Query(file, 1 /* FileStandardInfo */, standard, ct); Query(file, 18 /* FileIdInfo */, id, ct);
        if (ActualVolumeBinding(file, false, ct) != binding) throw Changed("volume-changed", "The held object is on a different volume from its admitted ancestor.");
        uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(basic[32..]);
        bool directory = standard[21] != 0;
        // The standard-info directory flag and the directory attribute must agree. A mismatch
        // counts as a change.
        if (directory != ((attributes & 0x10u /* directory */) != 0)) throw Changed("kind-inconsistent", "The native entry kind changed during inspection.");
        uint caseFlags = 0;
        // Case flags are read only for plain directories and stay 0 otherwise. Any bit other than
        // bit 0 is refused.
        if (directory && (attributes & 0x400u /* reparse point */) == 0 && !ManagedAttributes(attributes))
        {
            Span<byte> caseInformation = stackalloc byte[4];
            Query(file, 23 /* FileCaseSensitiveInfo */, caseInformation, ct);
            caseFlags = BinaryPrimitives.ReadUInt32LittleEndian(caseInformation);
            if ((caseFlags & ~1u) != 0) throw Refuse("case-mode-unknown", "The directory case mode is outside the qualified binding protocol.");
        }
        // Identity combines the 8-byte volume serial, the hex of the 16-byte file id, and the GUID
        // binding.
        var identity = new StorageObjectIdentity(BinaryPrimitives.ReadUInt64LittleEndian(id), Convert.ToHexString(id[8..])) { VolumeBinding = binding };
        return new NodeFacts(identity, attributes, BinaryPrimitives.ReadUInt32LittleEndian(standard[16..]),
            BinaryPrimitives.ReadInt64LittleEndian(standard[8..]), directory, standard[20] != 0, caseFlags);
    }

    private static unsafe void Query(SafeFileHandle file, int infoClass, Span<byte> output, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The buffer is cleared first, and a failed call throws, so a partial read never becomes
        // facts.
        output.Clear();
        fixed (byte* buffer = &output.GetPinnableReference())
            if (!GetInfo(file, infoClass, buffer, (uint)output.Length))
                throw NativeFailure(Marshal.GetLastPInvokeError(), "Read held storage metadata");
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Checks run in order, and the first one that fails is the refusal raised. They refuse a
    /// remote device, a filesystem other than NTFS, removable media, a binding that is not the
    /// volume root, and an attachment other than Fixed.
    /// </summary>
    private static unsafe VolumeFacts Volume(SafeFileHandle file, CancellationToken ct)
    {
        Span<byte> device = stackalloc byte[8], size = stackalloc byte[24];
        QueryVolume(file, 4 /* FileFsDeviceInformation */, device, ct);
        // This reads the second field of FILE_FS_DEVICE_INFORMATION, the characteristics flags.
        // The checks below test 0x10 as remote and 1 as removable.
        uint deviceType = BinaryPrimitives.ReadUInt32LittleEndian(device[4..]);
        if ((deviceType & 0x10) != 0) throw Refuse("remote-volume", "LanteZo changes compression and EFS protection only on local drives; this drive is remote.");
        QueryVolume(file, 3 /* FileFsSizeInformation */, size, ct);
        // Cluster size is sectors per allocation unit times bytes per sector, for example 8 × 512
        // = 4096.
        ulong bytesPerCluster = (ulong)BinaryPrimitives.ReadUInt32LittleEndian(size[16..]) * BinaryPrimitives.ReadUInt32LittleEndian(size[20..]);

        char* name = stackalloc char[128];
        ct.ThrowIfCancellationRequested();
        if (!GetVolume(file, null, 0, out _, out _, out uint flags, name, 64)) throw NativeFailure(Marshal.GetLastPInvokeError(), "Read the actual storage volume");
        ct.ThrowIfCancellationRequested();
        if (!new string(name).Equals("NTFS", StringComparison.OrdinalIgnoreCase)) throw Refuse("filesystem", "This change requires a local NTFS volume.");
        if ((deviceType & 1) != 0) throw Refuse("removable-media-unqualified", "Storage changes are unavailable on this removable NTFS media.");
        // rootOnly is true here: the handle opened as the root must resolve to the volume GUID
        // path with nothing after it.
        string volumeBinding = ActualVolumeBinding(file, true, ct);
        ct.ThrowIfCancellationRequested();
        WindowsStorageDevice.Description description = WindowsStorageDevice.Describe(volumeBinding);
        if (AttachmentProblem(description) is { } attachmentProblem)
            throw new StorageInspectionException(attachmentProblem);
        ct.ThrowIfCancellationRequested();
        return new VolumeFacts(volumeBinding, flags, bytesPerCluster);
    }

    /// <summary>
    /// Only Fixed attachment is allowed. Hot-plug buses are refused even when Windows reports the
    /// drive as fixed, and an unknown attachment reports Failed.
    /// </summary>
    internal static StorageProblem? AttachmentProblem(WindowsStorageDevice.Description device) => device.Attachment switch
    {
        WindowsStorageDevice.Attachment.Fixed => null,
        WindowsStorageDevice.Attachment.HotPlug => Problem(StorageReasonKind.Unsupported, "hot-plug-unqualified",
            "Storage changes are unavailable on a drive connected by USB, FireWire or a card reader, even when Windows reports it as fixed."),
        _ => Problem(StorageReasonKind.Failed, "device-attachment-unknown",
            "The drive's connection type could not be established; storage changes are unavailable."),
    };

    /// <summary>
    /// Returns only the GUID string. rootOnly additionally demands that the handle is the volume
    /// root itself.
    /// </summary>
    internal static string ActualVolumeBinding(SafeFileHandle file, bool rootOnly, CancellationToken ct)
    {
        (string value, bool isRoot) = ActualVolumeBinding(file, ct);
        if (rootOnly && !isRoot) throw Refuse("volume-binding", "The drive is an alias or its actual volume-root binding is unknown; select its ordinary volume path.");
        return value;
    }

    internal static unsafe (string Binding, bool IsRoot) ActualVolumeBinding(SafeHandle file, CancellationToken ct)
    {
        // Bind the actual volume GUID, not the operator's spelling.
        Span<char> buffer = stackalloc char[256];
        // A result at least as long as the buffer is taken as the size needed. The buffer is
        // regrown to that size plus one, up to two times, and a third oversize refuses.
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            uint length;
            fixed (char* pointer = &buffer.GetPinnableReference())
                length = FinalPath(file, pointer, (uint)buffer.Length, 0x9);
            ct.ThrowIfCancellationRequested();
            if (length == 0) throw NativeFailure(Marshal.GetLastPInvokeError(), "Bind the held object's actual volume");
            if (length >= (uint)buffer.Length)
            {
                if (length > short.MaxValue || attempt >= 2) throw Refuse("volume-binding-length", "The held object's volume binding exceeded the bounded name query.");
                buffer = new char[length + 1];
                continue;
            }
            Span<char> name = buffer[..(int)length];
            // The result must look like "\\?\Volume{GUID}\": 11 prefix characters, a 36-character
            // GUID and "}" end at index 48, where "\" must sit. The braced GUID is the 38
            // characters from index 10.
            if (name.Length < 49 || !name.StartsWith(@"\\?\Volume{".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                name[48] != '\\' || !Guid.TryParse(name.Slice(10, 38), out Guid guid))
                throw Refuse("volume-binding", "The drive is an alias or its actual volume-root binding is unknown; select its ordinary volume path.");
            // The binding is the GUID in "D" form. IsRoot holds only when the path is exactly 49
            // characters, with nothing after the volume root.
            return (guid.ToString("D"), name.Length == 49);
        }
    }
}
