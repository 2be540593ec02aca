/*
 * Declares the nested enumerations that LocalTerminalSession uses for its screen state, listing
 * and disk-usage options, staged archive and remote edits, and key-binding groups. Every enum here
 * holds only named constants with no behaviour, and all but ListingMode are private to the class.
 */
namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable {
    /// <summary>
    /// Each constant names one screen or dialog state of the session. The values are implicit and
    /// follow declaration order, so inserting a member in the middle shifts the number of every
    /// later one; anything that stores or compares the numeric value would then see different
    /// states.
    /// </summary>
    private enum Page {
        Panels,
        Properties,
        HiddenData,
        PermissionInspect,
        PermissionGrantForm,
        PermissionGrantReview,
        PosixAclInspect,
        PosixAclGrantForm,
        PosixAclGrantReview,
        DarwinAclInspect,
        PermissionModeEdit,
        PermissionModeReview,
        RegistryEvidence,
        RegistryCreateForm,
        RegistryCreateReview,
        RegistryDeleteValueReview,
        RegistryDeleteKeyReview,
        RegistryNewValueName,
        RegistryNewValueData,
        RegistryNewValueReview,
        RegistryEditValueData,
        RegistryEditValueReview,
        RegistryRenameValueName,
        RegistryRenameValueReview,
        RegistryRenameKeyName,
        RegistryRenameKeyReview,
        RegistryCopyValueReview,
        RegistryCopyKeyReview,
        Actions,
        Filter,
        MarkMask,
        PanelFind,
        Location,
        Sort,
        CreateItem,
        MtpCreateReview,
        MtpUploadReview,
        MtpRenameReview,
        MtpDeleteReview,
        Capturing,
        Review,
        Operations,
        OperationDetail,
        Decision,
        Interrupted,
        CleanupConfirm,
        ArchiveRecovery,
        Viewer,
        ViewerSearch,
        ViewerGoTo,
        RecoveryEvidence,
        RecoverySearch,
        DeviceScanReview,
        HexEdit,
        HexValue,
        HexValueReview,
        HexGoTo,
        HexSaveReview,
        HexSaveAs,
        HexSaveAsReview,
        HexSaving,
        HexInterrupted,
        HexExitReview,
        HexRecoveryList,
        HexRecoveryDetail,
        HexRecoveryApplying,
        Help,
        Quit,
        DeleteReview,
        UndoReview,
        KeyCapture,
        SearchForm,
        SearchResults,
        WorkingSets,
        Checksums,
        CompareForm,
        Comparing,
        FileDiff,
        BulkRename,
        ExtractReview,
        PackReview,
        SyncReview,
        DiskUsage,
        DiskUsageExportPath,
        DiskUsageExportReview,
        DiskUsageExporting,
        ArchiveOpening,
        ArchivePassword,
        ArchiveEdit,
        ArchiveFolder,
        ArchiveDelete,
        ArchiveAdd,
        RemotePrompt,
        RemoteMutationReview,
        RemoteTransferReview,
        RemoteEdit,
        RetainedEdits,
        FullNames,
        ThemePicker,
        Hotlist,
        LinkReview,
        AccessGrant,
        AccessRevoke,
        Blocked,
        BrowserPath,
        Cleanup,
        CleanupReview,
        DiskUsageDetails,
        DiskUsageNoAccess,
        Hex,
        HexDiscard,
        HexInspect,
        HexJump,
        HexReconsider,
        HexRecovering,
        HexRecoveryCompare,
        HexRecoveryDialog,
        HexRecoveryPick,
        HexReinterpret,
        HexSave,
        ListDetails,
        MtpWorking,
        ViewerInspect,
        ViewerSaveAs,
        /// <summary>
        /// Panel, Folder and List are aliases with the same value as Panels, so they compare equal
        /// to it. A switch cannot hold separate cases for Panels and any alias, because that would
        /// be a duplicate case label.
        /// </summary>
        Panel = Panels,
        Folder = Panels,
        List = Panels
    }

    /// <summary>
    /// ListingMode is internal while the other enums are private, so code elsewhere in the assembly
    /// can name it.
    /// </summary>
    internal enum ListingMode { Full, Long, Brief }

    private enum UsageSort { Size, Name, Files, Modified }

    private enum UsageGroup { None, Extension, Type, Age }

    private enum Completes { Nothing, Folders, Paths }

    /// <summary>
    /// Unhandled, Handled and Changed are distinct values, so callers can tell an ignored key from
    /// one that was consumed and one that also changed state.
    /// </summary>
    private enum PromptOutcome { Unhandled, Handled, Changed }

    private enum InterruptedScan { Scanning, Failed, Done, Pending, Ready }

    private enum HiddenView { List, Scope, Item }

    private enum WorkingSetMode { List, Items, Name, Delete, NameEntry, RenameEntry, Detail, Kept, Quarantined }

    /// <summary>
    /// The members are powers of two, so they combine with bitwise or; for example, Lines | Ends is
    /// 9. None is zero, which makes "no flags set" the default value and the empty combination.
    /// </summary>
    [Flags]
    private enum ViActs {
        None = 0,
        Lines = 1,
        Sides = 2,
        Folders = 4,
        Ends = 8,
        HalfPages = 16,
        Close = 32,
        Find = 64,
        Palette = 128,
        Answers = 256
    }

    private enum ArchiveAddStage { Preparing, Password, Ready, Submitting, Failed, Setup }

    private enum ArchiveDeleteStage { Preparing, Password, Ready, Submitting, Failed }

    /// <summary>
    /// ArchiveAddStage, ArchiveDeleteStage and ArchiveFolderStage share their first five names in
    /// the same order, but each is a separate type, so their values cannot be compared without
    /// casts.
    /// </summary>
    private enum ArchiveEditStage {
        Preparing, Password, ReadingWorking, Ready, ReadingArchive, ConfirmCommit, Capturing, Committing,
        SaveCopy, SavingCopy, ConfirmDiscard, Discarding, Failed
    }

    private enum ArchiveFolderStage { Preparing, Password, Ready, Submitting, Failed }

    private enum RemoteEditStage {
        Preparing, Ready, ReadingWorking, ReadingServer, ConfirmCommit, Capturing, Committing,
        SaveCopy, SavingCopy, ConfirmDiscard, Discarding, Failed,
        /// <summary>
        /// ReadingRemote is an alias with the same value as ReadingServer, so both names select one
        /// stage.
        /// </summary>
        ReadingRemote = ReadingServer
    }

    private enum RemoteMutationKind { CreateDirectory, Rename, Delete }
}
