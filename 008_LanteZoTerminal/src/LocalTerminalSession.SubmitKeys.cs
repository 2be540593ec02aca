using LanteZo.Core;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Compare;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Operations;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Permissions;
using LanteZo.Recovery;
#if WINDOWS
#endif

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    internal string OpenQuestionForTests => _question?.Text;

    internal bool PageReadyForTests => ReadyToSubmit(_entries[^1].Page);

    private string ShownArchiveFile(Location container)
    {
        if (container.IsFileSystem)
            return TerminalText.BarePathEvidence(PathUtil.WithUpperDrive(container.Path));
        if (container.Scheme is "zip" or "arc" && container.Container is { } outer)
            return ShownArchiveFile(outer) + Path.DirectorySeparatorChar
                + TerminalText.MemberPathEvidence(container.Path, Path.DirectorySeparatorChar);
        return TerminalText.BarePathEvidence(_providers.For(container).GetDisplayPath(container));
    }

    private string NameInParent(Location location)
    {
        if (_remote?.Owns(location) == true)
            return ((ResourceProvider)_remote.Provider).GetNameInParent(location);
        if (location.Scheme is "mtp" or "reg")
            return _providers.For(location).GetNameInParent(location);
        // A volume's root is named as its row in the volume list, and the volume list after its image.
        if (location is { Scheme: "recovery", Path: "" })
            return location.Session is null ? Path.GetFileName(location.Container?.Path) : _recovery.GetDisplayParts(location).Volume;
        if (location.Scheme == "recovery")
            return ((ResourceProvider)_recovery).GetNameInParent(location);
        if (location is { IsFileSystem: false, Path: "", Container: { IsFileSystem: true } archive })
            return Path.GetFileName(archive.Path);
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(location.Path));
        return string.IsNullOrEmpty(name) ? null : name;
    }

    private void OpenMemberViewer(bool hex)
    {
        var entry = default(EntryData);
        if (Active.Location is not { } location
            || Active.Provider is not { } provider
            || !Active.TryGetFocused(out entry)
            || entry.Kind != EntryKind.File
            || entry.Has(EntryFlags.Link))
        {
            _status = "Choose a file member for the read-only viewer.";
            return;
        }
        var item = provider.GetItemRef(location, ref entry);
        WhenLocationAllowed(location, PanelAsNow(), () =>
        {
            OpenViewerWith(
                () => new ArchiveMemberContent(provider.OpenContent(item)
                    ?? throw new IOException("This member cannot be read from its archive.")),
                hex, Page.Panels, "Reading the member from its archive…", "Read-only archive member", null);
        }, null, null, null);
    }

    private bool RefuseInArchive()
    {
        if (!InArchive(Active))
            return false;
        _status = ArchiveReadOnly;
        return true;
    }

    private static bool IsSubmittingKey(Page page, KeyChord key)
    {
        if (key.Mods is not (KeyMods.None or KeyMods.Shift))
            return false;
        var plain = key.Mods == KeyMods.None;
        return page switch
        {
            Page.Capturing or Page.Review or Page.RemoteTransferReview
                => plain && (key.Key is "Enter" or "F8" or "F9"),
            Page.MtpUploadReview or Page.ArchiveAdd
                => plain && (key.Key is "Enter" or "F9"),
            Page.RegistryDeleteValueReview or Page.RegistryDeleteKeyReview
                or Page.MtpCreateReview or Page.MtpRenameReview or Page.MtpDeleteReview
                or Page.CleanupConfirm
                or Page.HexSaveReview or Page.HexSaveAsReview or Page.HexInterrupted or Page.HexRecoveryDetail
                or Page.DeleteReview or Page.UndoReview or Page.Comparing or Page.BulkRename
                or Page.ExtractReview or Page.PackReview or Page.SyncReview or Page.DiskUsageExportReview
                or Page.ArchiveEdit or Page.ArchiveFolder or Page.ArchiveDelete
                or Page.RemoteMutationReview or Page.RemoteEdit or Page.LinkReview
                => key == EnterKey,
            Page.PermissionGrantForm or Page.PermissionGrantReview
                or Page.PosixAclInspect or Page.PosixAclGrantForm or Page.PosixAclGrantReview
                or Page.PermissionModeEdit or Page.PermissionModeReview
                or Page.RegistryCreateReview or Page.RegistryNewValueReview or Page.RegistryEditValueReview
                or Page.RegistryRenameValueReview or Page.RegistryRenameKeyReview
                or Page.RegistryCopyValueReview or Page.RegistryCopyKeyReview
                => key.Key == "Y",
            Page.ArchiveRecovery => key.Key == "D",
            _ => false,
        };
    }

    private static bool Submits(Page page) => page
        is Page.PermissionGrantReview or Page.PosixAclGrantReview or Page.PermissionModeReview
        or Page.RegistryCreateReview or Page.RegistryDeleteValueReview or Page.RegistryDeleteKeyReview
        or Page.RegistryNewValueReview or Page.RegistryEditValueReview
        or Page.RegistryRenameValueReview or Page.RegistryRenameKeyReview
        or Page.RegistryCopyValueReview or Page.RegistryCopyKeyReview
        or Page.MtpCreateReview or Page.MtpUploadReview or Page.MtpRenameReview or Page.MtpDeleteReview
        or Page.Review or Page.CleanupConfirm or Page.ArchiveRecovery
        or Page.HexSaveReview or Page.HexSaveAsReview or Page.HexInterrupted or Page.HexRecoveryDetail
        or Page.DeleteReview or Page.UndoReview or Page.BulkRename
        or Page.ExtractReview or Page.PackReview or Page.SyncReview or Page.DiskUsageExportReview
        or Page.ArchiveEdit or Page.ArchiveFolder or Page.ArchiveDelete or Page.ArchiveAdd
        or Page.RemoteMutationReview or Page.RemoteTransferReview or Page.RemoteEdit or Page.LinkReview;

    private static bool SubmitsWithLetter(Page page) => page
        is Page.PermissionGrantReview or Page.PosixAclGrantReview or Page.PermissionModeReview
        or Page.RegistryCreateReview or Page.RegistryNewValueReview or Page.RegistryEditValueReview
        or Page.RegistryRenameValueReview or Page.RegistryRenameKeyReview
        or Page.RegistryCopyValueReview or Page.RegistryCopyKeyReview
        or Page.ArchiveRecovery;

    private bool ReadyToSubmit(Page page)
    {
        if (!CanAccept)
            return false;
        return page switch
        {
            Page.PermissionGrantForm or Page.PermissionGrantReview => !_windowsGrantBusy,
            Page.PosixAclInspect or Page.PosixAclGrantForm or Page.PosixAclGrantReview => !_linuxAclBusy,
            Page.PermissionModeEdit or Page.PermissionModeReview => !_permissionBusy,
            Page.RegistryDeleteValueReview => !_registryDeleteBusy,
            Page.RegistryDeleteKeyReview => !_registryDeleteKeyBusy,
            Page.RegistryEditValueReview => !_registryEditBusy,
            Page.RegistryRenameValueReview => !_registryRenameBusy,
            Page.RegistryRenameKeyReview => !_registryKeyRenameBusy,
            Page.RegistryCopyValueReview => !_registryCopyBusy,
            Page.RegistryCopyKeyReview => !_registryCopyKeyBusy,
            Page.MtpCreateReview => _mtpCreateIdentity is not null || _mtpCreateProblem is not null,
            Page.MtpUploadReview => _mtpUpload is not { Mappings: null, Problem: null },
            Page.MtpRenameReview => _mtpRename is not { ParentIdentity: null, Problem: null },
            Page.MtpDeleteReview => _mtpDelete is not { ParentIdentity: null, Problem: null },
            Page.MtpWorking or Page.HexSaving or Page.HexRecovering or Page.Comparing => false,
            Page.Review => _review is not null,
            Page.Cleanup => !_cleanupBusy && !_archiveRecoveryBusy,
            Page.CleanupConfirm => !_cleanupBusy,
            Page.ArchiveRecovery => !_archiveRecoveryBusy,
            Page.HexSaveAsReview => _hex?.DestinationReview is not null,
            Page.HexRecoveryDetail => _hexRecovery?.Busy != true,
            Page.DeleteReview => _deleteReview is not null,
            Page.BulkRename => _rename?.Computing != true,
            Page.ExtractReview => _extract is not { Checked: false },
            Page.PackReview => _pack is not { Probe: null, Problem: null },
            Page.ArchiveEdit => _archiveEdit?.Stage is not (ArchiveEditStage.Preparing
                or ArchiveEditStage.ReadingWorking or ArchiveEditStage.ReadingArchive),
            Page.ArchiveFolder => _archiveFolder?.Stage != ArchiveFolderStage.Preparing,
            Page.ArchiveDelete => _archiveDelete?.Stage != ArchiveDeleteStage.Preparing,
            Page.ArchiveAdd => _archiveAdd?.Stage != ArchiveAddStage.Preparing,
            Page.RemoteTransferReview => _remoteTransfer is not { Prepared: false, Problem: null },
            Page.RemoteEdit => _remoteEdit?.Stage is not (RemoteEditStage.Preparing
                or RemoteEditStage.ReadingWorking or RemoteEditStage.ReadingRemote),
            Page.LinkReview => _link?.Computing != true,
            _ => true,
        };
    }

    private bool HoldsWord(Page page) => page switch
    {
        Page.DeleteReview => _deletePermanent,
        Page.SyncReview => _sync?.Confirming == true,
        Page.RegistryDeleteValueReview or Page.RegistryDeleteKeyReview
            or Page.MtpDeleteReview or Page.ArchiveDelete => true,
        Page.ArchiveAdd => _archiveAdd is { } add && ArchiveAddWord(add) != null,
        Page.RemoteMutationReview => _remoteMutation?.Kind == RemoteMutationKind.Delete,
        Page.CleanupConfirm => true,
        Page.HexRecoveryDetail => _hexRecovery?.Word != null,
        Page.HexInterrupted => _hex?.RecoveryWord != null,
        Page.ArchiveRecovery => _archiveRecoveryBackupApproved,
        Page.Decision => _decisionAsking,
        Page.RemoteTransferReview => _remoteTransfer is { } transfer && TransferNeedsReplaceWord(transfer),
        Page.RemoteEdit => _remoteEdit is { } remoteEdit
            && (remoteEdit.Stage == RemoteEditStage.ConfirmDiscard
                || remoteEdit.Stage == RemoteEditStage.ConfirmCommit && remoteEdit.ServerCheck != CommitCheck.Unchanged),
        Page.ArchiveEdit => _archiveEdit is { } archiveEdit
            && (archiveEdit.Stage == ArchiveEditStage.ConfirmDiscard
                || archiveEdit.Stage == ArchiveEditStage.ConfirmCommit && archiveEdit.ArchiveCheck == CommitCheck.Changed),
        _ => false,
    };

    private bool SubViewTakesEnter(Page page) => page switch
    {
        Page.ArchiveEdit => _archiveEdit?.PathsOpen == true,
        Page.PackReview => _pack?.Details == true,
        Page.ArchiveAdd => _archiveAdd?.Details == true,
        _ => false,
    };

    private bool CanSubmitNow(Page page) => page switch
    {
        Page.Review => _review?.IsPrepared == true,
        Page.DeleteReview => _deleteReview?.IsPrepared == true,
        Page.SyncReview => _sync is { Overlap: null } sync
            && sync.Comparison is { Complete: true }
            && sync.SubmitPending == 0
            && sync.Items.Any(item => item.Include && item.CanInclude),
        Page.DiskUsageExportReview => _usageExport is { Checking: false },
        Page.RemoteTransferReview => _remoteTransfer is { Prepared: true, Problem: null },
        Page.PermissionGrantReview => _windowsGrant?.IsPrepared == true,
        Page.PosixAclGrantReview => _linuxAcl?.IsPrepared == true,
        Page.PermissionModeReview => _permissionReview?.IsPrepared == true,
        Page.ArchiveRecovery => _archiveRecoveryReview is { RemovesBackup: false },
        Page.CleanupConfirm or Page.HexInterrupted or Page.HexRecoveryDetail => false,
        Page.RemoteEdit => _remoteEdit?.Stage == RemoteEditStage.ConfirmCommit,
        Page.ArchiveEdit => _archiveEdit is { Stage: ArchiveEditStage.ConfirmCommit, PathsOpen: false },
        Page.PackReview => _pack is { Details: false },
        Page.ArchiveAdd => _archiveAdd is { Details: false },
        Page.LinkReview => LinksReady,
        _ => true,
    };

    private (string, string)? SubmittingAction(Page page, KeyChord key)
        => SubmittingActionCore(page, key) is { } action ? (action.Item1, action.Item2) : null;
}
