/*
 * Sets up the invoking user's EFS key by creating a private, empty canary file in a folder under
 * local application data, encrypting it with EncryptFileW, reading the key association Windows
 * attached to it, and deleting the exact object that was created. ValidateSetupPath and
 * EfsSetupCheck confirm the folder's and canary's identity, privacy and shape before and during
 * the association read. Key backup has two steps: InspectBackupFiles reviews 1 to 64 targets and
 * builds a deduplicated key list, then BackUpFileKey exports one key from that review and reads
 * each file again to see which still use it. Both steps compare the current EFS invoker with the
 * captured SID.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

// EFS key setup through a private canary file, and the review and backup of the EFS keys selected files use.
internal sealed partial class WindowsStorageTransforms
{
    private const string SetupFolder = "efs-setup";
    private const uint ReadControl = 0x20000, DeleteAccess = 0x10000, ListDirectory = 0x1, AddFile = 0x2;

    /// <summary>
    /// Lets Windows set up (or find) the invoker's EFS key: a private, empty canary file in LanteZo's own folder
    /// is encrypted, and the key Windows associated with it is read. The canary is deleted afterwards; when
    /// that cannot be proven and <paramref name="retainOwnedArtifactForReview"/> is set, it is reported as
    /// retained for review instead of failing the setup.
    /// </summary>
    /// <param name="exactFork">The canary's leaf name; null names it after the consent.</param>
    /// <param name="interactive">Whether keys that need provider interaction may be offered afterwards.</param>
    private StorageEfsSetupResult InspectEfsSetup(string invokerSid, StorageEfsConsent consent,
        bool retainOwnedArtifactForReview, CancellationToken ct, string? exactFork, bool interactive)
    {
        // The invoker is checked before any file is created, so a changed account never leaves a
        // canary behind.
        RequireEfsHost(consent.Action);
        if (EfsInvoker() != invokerSid) throw Changed("efs-invoker", "The invoking EFS user changed before setup.");
        var applicationBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteZo");
        // Without an exact name, the consent id in "N" format gives a name unique to this consent.
        var leaf = exactFork ?? "efs-setup-" + consent.ConsentId.ToString("N") + ".tmp";
        if (!StoragePaths.IsChildName(leaf)) throw Refuse("efs-setup-name", "The EFS setup file needs one plain name.");
        Directory.CreateDirectory(applicationBase);
        var attempted = Path.Combine(applicationBase, SetupFolder, leaf);
        // Placeholder association, returned as the result whenever encryption fails or the check
        // throws.
        var empty = new StorageEfsAssociationSnapshot(new StorageObjectIdentity(0, "0"), invokerSid, [], []);
        using var path = Walk(applicationBase, false, ct);
        var security = WindowsArchiveNative.PrivateSecurityDescriptor(invokerSid);
        // The folder is opened or created relative to the held walk leaf, with reparse points
        // opened and not followed. The private descriptor applies when the folder is created.
        using var directory = new Held(NtFile.OpenOrThrow(path.Leaf.File, SetupFolder,
            NtFile.Synchronize | NtFile.ReadAttributes | ReadControl | ListDirectory | AddFile, NtFile.ShareRead | NtFile.ShareWrite,
            3 /* FILE_OPEN_IF */, NtFile.Directory | NtFile.OpenReparsePoint, "Create the private EFS setup folder", 0x10, security), null);
        var directoryFacts = Facts(directory.File, path.Volume.Binding, ct);
        // The folder is proven to be the private child of the walked base before the canary is
        // created inside it.
        ValidateSetupPath(path, applicationBase, directory, directoryFacts, invokerSid, ct);
        // The canary is held for its attributes and security only, so it never stands in the way of EncryptFile.
        using var canary = new Held(NtFile.OpenOrThrow(directory.File, leaf, NtFile.Synchronize | NtFile.ReadAttributes | ReadControl,
            NtFile.ShareRead | NtFile.ShareWrite | NtFile.ShareDelete, 2 /* FILE_CREATE */, NtFile.NonDirectory | NtFile.OpenReparsePoint,
            "Create the EFS setup file", 0x80, security), null);
        // The canary's identity, captured at creation, is what every later name lookup must match.
        var canaryIdentity = Facts(canary.File, path.Volume.Binding, ct).Identity;
        StorageEfsAssociationSnapshot association = empty;
        StorageProblem? problem = null;
        try
        {
            // The \\?\ prefix passes the full path to Windows without normalization.
            if (!EncryptFileW(@"\\?\" + attempted))
                problem = Problem(StorageReasonKind.Prerequisite, "efs-setup-encrypt",
                    "Windows could not set up an EFS key: " + new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()).Message);
            else
            {
                var check = new EfsSetupCheck
                {
                    invokerSid = invokerSid, path = path, applicationBase = applicationBase, directory = directory,
                    directoryFacts = directoryFacts, canary = canary, canaryIdentity = canaryIdentity, leaf = leaf,
                };
                // The canary is validated once before reading. The same Validate is then passed to
                // WindowsEfsAssociations.Read as its validation callback.
                check.Validate(ct);
                association = WindowsEfsAssociations.Read(@"\\?\" + attempted, canaryIdentity, invokerSid, _efsKeys, check.Validate, ct);
                // A setup that is not interactive succeeds only when the association already
                // matched a key of the current user.
                if (!interactive && !association.HasMatchedCurrentUserKey)
                    problem = Problem(StorageReasonKind.Prerequisite, "efs-setup-key-interaction",
                        "The EFS key Windows set up needs interaction; open the change from a LanteZo window.");
            }
        }
        catch (StorageInspectionException failure) { problem = failure.Problem; }
        catch (IOException failure) { problem = Problem(StorageReasonKind.Failed, "efs-setup-failed", "The EFS setup could not be checked: " + failure.Message); }
        catch (UnauthorizedAccessException failure) { problem = Problem(StorageReasonKind.Denied, "efs-setup-denied", failure.Message); }
        // The canary is removed as the very object created, reopened by name under the held folder.
        StorageProblem? cleanup = null;
        // Removal runs whether or not setup reported a problem, because the canary exists once
        // FILE_CREATE has succeeded.
        try
        {
            using var exact = NtFile.OpenOrThrow(directory.File, leaf, DeleteAccess | NtFile.Synchronize | NtFile.ReadAttributes,
                NtFile.ShareRead | NtFile.ShareWrite | NtFile.ShareDelete, NtFile.Open, NtFile.NonDirectory | NtFile.OpenReparsePoint,
                "Open the EFS setup file for removal");
            // Deletion is refused if the name now resolves to a different object than the one
            // created.
            if (Facts(exact, path.Volume.Binding, ct).Identity != canaryIdentity)
                throw Changed("efs-setup-spelling", "The setup file's name no longer names the created file.");
            WindowsArchiveNative.DeleteExact(exact);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Without permission to retain the file, a cleanup failure fails the whole setup.
            if (!retainOwnedArtifactForReview) throw;
            // A StorageInspectionException keeps its own problem; any other failure is wrapped as
            // efs-setup-cleanup.
            cleanup = failure is StorageInspectionException known ? known.Problem
                : Problem(StorageReasonKind.Failed, "efs-setup-cleanup", "The EFS setup file could not be removed: " + failure.Message);
        }
        // The retained path and identity are reported only when the canary was left behind.
        return new StorageEfsSetupResult(association, true, false, problem, cleanup,
            cleanup is null ? null : attempted, cleanup is null ? null : canaryIdentity)
        {
            AttemptedSetupPath = attempted,
        };
    }

    /// <summary>
    /// The setup folder must still be LanteZo's own folder's private child: the same held object, a plain
    /// folder, reached by the same path, owned by the invoker alone.
    /// </summary>
    private static void ValidateSetupPath(NativePath path, string applicationBase, Held directory, NodeFacts directoryFacts,
        string invokerSid, CancellationToken ct)
    {
        ValidateCapturedEfsPath(path, applicationBase, ct);
        var current = Facts(directory.File, path.Volume.Binding, ct);
        // The folder must be the same held object, a directory, not delete-pending, and free of
        // the 0x400 bit and managed attributes.
        if (current.Identity != directoryFacts.Identity || !current.IsDirectory || current.DeletePending ||
            (current.Attributes & 0x400u) != 0 || ManagedAttributes(current.Attributes))
            throw Changed("efs-setup-folder", "The private EFS setup folder changed.");
        // Reopening by name from the held parent proves that the name still reaches the held
        // folder.
        using (var named = Open(path.Leaf.File, SetupFolder, true, false, ct))
            if (Facts(named.File, path.Volume.Binding, ct).Identity != directoryFacts.Identity)
                throw Changed("efs-setup-folder", "The private EFS setup folder's name no longer names the held folder.");
        // A security check failure is reported as a refusal instead of a raw I/O error.
        try { WindowsArchiveNative.RequirePrivateSecurity(directory.File, invokerSid); }
        catch (IOException) { throw Refuse("efs-setup-security", "The EFS setup folder is not private to this Windows account."); }
    }

    /// <summary>The EFS keys the selected encrypted files are associated with for the invoking user.</summary>
    private StorageEfsFileBackupReview InspectBackupFiles(IStorageEfsFileBackup adapter, ImmutableArray<StorageTarget> targets,
        CancellationToken ct, bool interactive)
    {
        RequireEfsHost(StorageAction.EncryptEfs);
        // Backup review needs a SID, so a missing one is refused here and not reported per file.
        var sid = EfsInvoker() ?? throw Refuse("efs-invoker", "The invoking Windows account has no SID.");
        // IsDefault guards an uninitialized array. Outside 1 to 64 targets is a caller error, not
        // a file problem.
        if (targets.IsDefault || targets.Length is < 1 or > 64)
            throw new ArgumentException("Select between 1 and 64 files.", nameof(targets));
        var items = ImmutableArray.CreateBuilder<StorageEfsFileBackupItem>(targets.Length);
        // Keys are deduplicated by certificate hash with ordinal comparison, so the first file
        // that mentions a key supplies its evidence.
        var keys = new Dictionary<string, StorageEfsFileBackupKey>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            ct.ThrowIfCancellationRequested();
            // A null expected identity means the file is read as it is now, with no earlier
            // identity to match.
            var (association, problem) = ReadBackupAssociation(target, sid, null, ct);
            if (association is null)
            {
                // An item that could not be read has no established identity; it takes part in nothing.
                items.Add(new StorageEfsFileBackupItem(target, new StorageObjectIdentity(0, string.Empty), [], problem));
                continue;
            }
            // Each item lists the distinct certificate hashes through which the invoker can open
            // that file.
            items.Add(new StorageEfsFileBackupItem(target, association.Identity,
                [.. association.Users.Where(user => user.Sid == sid).Select(user => user.CertificateSha1).Distinct(StringComparer.Ordinal)],
                null));
            foreach (var key in association.CurrentUserKeys)
                if (key.CertificateSha1 is { } hash && !keys.ContainsKey(hash))
                    keys[hash] = new StorageEfsFileBackupKey(hash, key.Subject ?? string.Empty, key.State, key.Problem!,
                        interactive && WindowsEfsKeys.CanRequestKeyAccess(key), key.BackupProblem);
        }
        // MoveToImmutable needs the count to equal the capacity. It holds because every target
        // adds exactly one item.
        return new StorageEfsFileBackupReview(adapter, sid, items.MoveToImmutable(), [.. keys.Values]);
    }

    /// <summary>
    /// Backs up one reviewed key through the Windows export wizard, then checks which selected files still use it.
    /// </summary>
    private StorageEfsFileBackupResult BackUpFileKey(IStorageEfsFileBackup adapter, StorageEfsFileBackupReview review,
        string certificateSha1, nint ownerWindow, CancellationToken ct, WindowsEfsKeys.InvokeBackupWizard? invokeWizard,
        Action<Action>? invokeProviderOwner)
    {
        // A review made by a different adapter instance is rejected.
        if (!ReferenceEquals(review.Adapter, adapter))
            throw new ArgumentException("The EFS key review belongs to another adapter.", nameof(review));
        var key = review.Keys.FirstOrDefault(k => k.CertificateSha1 == certificateSha1)
            ?? throw new ArgumentException("Choose a key of this review.", nameof(certificateSha1));
        // An account change returns a problem result instead of throwing, so the caller can review
        // again.
        if (EfsInvoker() != review.InvokerSid)
            return new(false, false, [], Problem(StorageReasonKind.IdentityChanged, "efs-invoker", "The invoking Windows account changed; review the files again."));
        if (!key.CanBackUp)
            return new(false, false, [], key.BackupProblem ?? key.Problem);
        // The first readable item that uses the key is chosen. When none does, the index is
        // negative. For example, with items [failed, other key, this key] the index is 2.
        var index = review.Items.IndexOf(review.Items.FirstOrDefault(item => item.Problem is null && item.Certificates.Contains(certificateSha1)));
        if (index < 0)
            return new(false, false, [], Problem(StorageReasonKind.Missing, "efs-key-unused", "No selected file uses this key."));
        // The file is read again against its reviewed identity, so a file replaced since review is
        // not used for export.
        var (association, problem) = ReadBackupAssociation(review.Items[index].Target, review.InvokerSid, review.Items[index].Identity, ct);
        if (association is null) return new(false, false, [], problem);
        // The provider-owner callback is passed only for keys that need provider access.
        var backup = _efsKeys.BackUpAssociatedCertificate(association, certificateSha1, ownerWindow, false, ct, invokeWizard,
            key.RequiresProviderAccess ? invokeProviderOwner : null);
        // With no completion nothing is covered, and the second flag is set only when the backup
        // reported no problem.
        if (backup.Completion is null) return new(false, backup.Problem is null, [], backup.Problem);
        var covered = ImmutableArray.CreateBuilder<int>();
        // After export, each readable reviewed file is read again. Files that fail to read are
        // left out of the covered list.
        for (var i = 0; i < review.Items.Length; i++)
        {
            var item = review.Items[i];
            if (item.Problem is not null) continue;
            var (current, _) = ReadBackupAssociation(item.Target, review.InvokerSid, item.Identity, ct);
            // An index is recorded only when the file still lists the invoker with this
            // certificate hash.
            if (current?.Users.Any(user => user.Sid == review.InvokerSid && user.CertificateSha1 == certificateSha1) == true)
                covered.Add(i);
        }
        return new(true, false, covered.ToImmutable(), null);
    }
}
