/*
 * Holds the state of one local terminal session. This covers the two panels with their tabs, visit
 * history, listing modes and free-space readings, and the job queues and evidence tables for
 * running operations. It also covers per-screen state for archives, renaming, hashing, comparison,
 * the viewer, help, permissions, MTP devices, registry edits, remote hosts, recovery and working
 * sets. Many screens keep a draft or review object, a problem string, a CancellationTokenSource
 * and an int generation counter side by side. The page stack starts with a single Folder entry;
 * the palette properties at the end read the palette on its last entry, and PushPalette pushes an
 * Actions overlay before attaching a palette to that last entry.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.HiddenData;
using LanteZo.Core.Inspect;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Permissions;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows.Mtp;
using LanteZo.Platform.Windows.Permissions;
using LanteZo.Recovery;
using LanteZo.Transfers;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Each archive screen (add, delete, edit, folder) has its own nullable screen object, its own
    /// task set and, where shown, its own TerminalSecretField instance, so secret input on one
    /// screen is held in a different field object from another screen's.
    /// </summary>
    private LocalTerminalSession.ArchiveAddScreen? _archiveAdd;
    /// <summary>
    /// Keyed by Task with a one-byte value, the usual way to get a thread-safe set in .NET, since
    /// the standard library offers no concurrent set type; the delete, edit, folder and remote edit
    /// task sets below have the same shape.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Threading.Tasks.Task, byte> _archiveAddTasks = new();
    private readonly TerminalSecretField _archiveAddSecret = new();
    private LocalTerminalSession.ArchiveDeleteScreen? _archiveDelete;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Threading.Tasks.Task, byte> _archiveDeleteTasks = new();
    private readonly TerminalSecretField _archiveDeleteSecret = new();
    private LocalTerminalSession.ArchiveEditScreen? _archiveEdit;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Threading.Tasks.Task, byte> _archiveEditTasks = new();
    /// <summary>
    /// A dedicated object that is readonly, so any lock taken on it always uses the same instance
    /// for the whole session.
    /// </summary>
    private readonly object _archiveCommitGate = new();
    /// <summary>
    /// Typed by job, commit copy and archive password; the remote commit custody further down uses
    /// the same generic type with IDisposable as its third argument.
    /// </summary>
    private readonly LanteZo.Edits.EditCommitCustody<Job, LanteZo.Core.Edit.EditCommitCopy, Core.Archives.ArchiveJobPassword> _archiveCommits = new();
    /// <summary>
    /// A plain List rather than a concurrent collection like the task sets above, so it is not safe
    /// for unsynchronized use from several threads.
    /// </summary>
    private readonly List<System.Threading.Tasks.Task> _archiveAcknowledgments = [];
    private readonly TerminalSecretField _archiveEditSecret = new();
    private LocalTerminalSession.ArchiveFolderScreen? _archiveFolder;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Threading.Tasks.Task, byte> _archiveFolderTasks = new();
    private readonly TerminalSecretField _archiveFolderSecret = new();
    private LocalTerminalSession.ArchiveReadAttempt? _archiveRead;
    private readonly TerminalSecretField _archiveSecret = new();
    private string? _archiveSecretProblem;
    private readonly object _archiveRecoveryGate = new();
    private UnixArchiveRetainedRecoveryReview? _archiveRecoveryReview;
    private UnixArchiveRetainedRecoveryReview? _archiveRecoveryPending;
    private System.Threading.Tasks.Task? _archiveRecoveryTask;
    /// <summary>
    /// Volatile, so a write on one thread is seen by later reads on another thread without a lock;
    /// the other recovery fields beside it are plain fields.
    /// </summary>
    private volatile bool _archiveRecoveryBusy;
    private bool _archiveRecoveryBackupApproved;
    /// <summary>
    /// Starts as an empty string rather than null, so it can be read before any recovery message is
    /// set.
    /// </summary>
    private string _archiveRecoveryMessage = string.Empty;
    private Archives.ArchiveProvider? _archives;
    private ZipProvider? _zip;
    private const string ArchiveReadOnly = "Archives are read-only for this command: F3 reads a member, F5 extracts it to TARGET.";
    /// <summary>
    /// 250 milliseconds, a quarter of a second.
    /// </summary>
    private const int AskFirstGuardMilliseconds = 250;

    private LocalTerminalSession.Question? _question;
    /// <summary>
    /// Ten thousand; the hash file cap below uses the same number.
    /// </summary>
    private const int MaxBulkRename = 10000;
    private LocalTerminalSession.RenameForm? _rename;
    private int _renamePreviewChecks;
    private IReadOnlyList<RenamePreview> _renameTwinsRows = [];
    /// <summary>
    /// The twin sets and rows start as empty collections rather than null, so a read before any
    /// check sees no twins; the delete, remote and undo twin sets further down start the same way.
    /// </summary>
    private IReadOnlySet<string> _renameTwins = new HashSet<string>();
    private string? _hashMessage;
    private const int MaxHashFiles = 10000;
    private const int HashLabelWidth = 14;
    private LocalTerminalSession.HashRun? _hashes;
    /// <summary>
    /// Readonly with no initializer, so a constructor must assign it and nothing can replace it
    /// afterwards; the help field, the search form and the service fields such as the paths,
    /// history, dispatcher, scheduler and job manager follow the same rule.
    /// </summary>
    private readonly TerminalTextField _hashField;
    private string? _hashPasteProblem;
    private SelectionSnapshot? _clipboardRoots;
    private ListingModel? _clipboardSource;
    private ListingModel? _clipboardReviewOrigin;
    private Location? _clipboardLocation;
    private JobKind _clipboardKind;
    private int _clipboardVisibleRoots;
    private int _clipboardGeneration;
    private System.Threading.CancellationTokenSource? _clipboardCaptureStop;
    private bool _clipboardReview;
    private Job? _clipboardMoveJob;
    private SelectionSnapshot? _clipboardMoveRoots;
    private bool _compareSize;
    private bool _compareTime;
    private bool _compareContent;
    private long _compareWaitUntil;
    private int _compareField;
    private LocalTerminalSession.CompareRun? _compare;
    private string? _nameChecks;
    /// <summary>
    /// These readonly dependencies fix the services a session works with for its whole lifetime;
    /// readonly stops the references from being swapped, not the objects from changing.
    /// </summary>
    private readonly ITerminalSessionPaths _paths;
    private readonly TerminalPromptHistory _history;
    private readonly OwnerDispatcher _owner;
    private readonly DeviceIoScheduler _io;
    private readonly JobManager _jobs;
    private readonly object _admission;
    private readonly ProviderRegistry _providers;
    private readonly RecoveryProvider _recovery;
    private readonly IndexMemoryBudget _indexBudget;
    /// <summary>
    /// Per-panel arrays: readonly keeps the array references fixed, but their slots can still be
    /// written, so a panel's model, tab list, tab index or top row can change in place.
    /// </summary>
    private readonly ListingModel[] _panels;
    private readonly List<PanelTab>[] _tabs;
    private readonly int[] _tabIndex;
    private readonly int[] _top;
    private readonly Keymap _keymap;
    /// <summary>
    /// Maps a job to the panel, parent location and generation it was started from;
    /// ConcurrentDictionary allows reads and writes from several threads without an outside lock.
    /// </summary>
    private readonly ConcurrentDictionary<Job, (ListingModel Panel, Location Parent, long Generation)> _origins = new();
    private readonly ConcurrentDictionary<Job, Location> _referenceMoveOrigins = new();
    /// <summary>
    /// Thread-safe FIFO queues of jobs, so producers on other threads can enqueue while the session
    /// dequeues.
    /// </summary>
    private readonly ConcurrentQueue<Job> _finished = new();
    private readonly ConcurrentQueue<Job> _admissionRolledBack = new();
    private readonly ConcurrentQueue<Job> _retired = new();
    /// <summary>
    /// Plain Dictionary, unlike the concurrent maps and queues above, so these two are not safe for
    /// unsynchronized access from several threads.
    /// </summary>
    private readonly Dictionary<Job, TerminalRootEvidence> _rootEvidence = [];
    private readonly Dictionary<Job, ProgressEstimator> _operationProgress = new();
    private int _active;
    private int _jobIndex;
    private int _interruptedIndex;
    private int _artifactIndex;
    private int _rootIndex;
    private Job? _operationDetailJob;
    private Job? _lastOperationsNewestJob;
    private Job? _selectedJob;
    private bool _operationIssues;
    private int _operationRootIndex;
    private int _operationIssueIndex;
    private int _width;
    private int _height;
    private string _statusText = string.Empty;
    private long _statusSerial;
    private bool _statusByKey;
    private int _keyDepth;
    private bool _statusEscaped;
    private LocalCopyDraft? _draft;
    private LocalCopyReview? _review;
    private bool _duplicateReview;
    private bool _renameReview;
    private JobKind _transferKind;
    private LocalCopyDestinationMode _mode;
    private VerifyMode _verify;
    private long _rate;
    private bool _hidden;
    private bool _flatten;
    private bool _suggested;
    private bool _applyToAll;
    private bool _exitWhenIdle;
    private bool _disposed;
    private bool _sizeBlockedApproval;
    private volatile bool _foregroundLost;
    private int _probeGeneration;
    private int _interruptedGeneration;
    private int _captureGeneration;
    private int _captureCount;
    private CancellationTokenSource? _captureStop;
    private PendingDecision? _decision;
    private IReadOnlyList<InterruptedJob> _interrupted = [];
    private IReadOnlyList<string> _recentlyEnded = [];
    /// <summary>
    /// Jagged arrays that start as empty outer arrays rather than null.
    /// </summary>
    private CopyArtifactPresence[][] _artifactPresence = [];
    private CopyDirectoryPresence[][] _directoryPresence = [];
    /// <summary>
    /// The cleanup review is split into a current review, a pending review, an admission, a task
    /// and the interrupted job it concerns.
    /// </summary>
    private DirectCopyCleanupReview? _cleanupReview;
    private PendingDirectCopyCleanupReview? _pendingCleanupReview;
    private JobManager.DirectCopyCleanupAdmission? _cleanupAdmission;
    private Task? _cleanupTask;
    private InterruptedJob? _cleanupJob;
    /// <summary>
    /// Volatile for the same cross-thread visibility as the recovery busy flag.
    /// </summary>
    private volatile bool _cleanupBusy;
    private string? _interruptedMessage;
    private string? _cleanupOutcome;
    private string? _cleanupRetained;
    private InterruptedScan? _interruptedScan;
    private string? _interruptedScanProblem;
    private TerminalContentViewer? _viewer;
    private string? _viewerMessage;
    private string? _viewerOpened;
    private string? _viewerSubject;
    private string? _viewerCaution;
    private long _viewerNextOffset;
    private int _viewerGeneration;
    private int _viewerSearchGeneration;
    private CancellationTokenSource? _viewerSearchStop;
    private string? _viewerSearchPattern;
    /// <summary>
    /// Starts at -1 rather than 0, so a match at offset 0 stays distinct from the starting value.
    /// </summary>
    private long _viewerSearchMatch = -1;
    private int _viewerGoGeneration;
    private CancellationTokenSource? _viewerGoStop;
    private bool _viewerPolling;
    private long _viewerPollDue;
    /// <summary>
    /// Defaults to the Folder page until another return page is stored.
    /// </summary>
    private Page _viewerReturn = Page.Folder;
    private string? _panelFindPattern;
    private int _panelFindGeneration;
    private CancellationTokenSource? _panelFindStop;
    private ListingModel? _panelFindListing;
    /// <summary>
    /// A value tuple, so before assignment it holds its default of a null Identity and a Row of 0.
    /// </summary>
    private (string Identity, int Row) _panelFindOrigin;
    private int _panelJumpGeneration;
    private CancellationTokenSource? _panelJumpStop;
    private string? _panelFindProblem;
    private int _helpOffset;
    /// <summary>
    /// Empty arrays rather than null, so reading the help sections or paragraphs before they are
    /// built yields nothing.
    /// </summary>
    private (int Line, string Heading)[] _helpSections = [];
    private readonly TerminalTextField _helpField;
    private bool _helpSearching;
    private bool _helpPromptBackward;
    private bool _helpSearchBackward;
    private string? _helpPattern;
    private string _helpMessage = string.Empty;
    private int _helpFoundLine = -1;
    private string? _helpOpenAt;
    private (int Line, string Text)[] _helpParagraphs = [];
    private ChangeMonitor? _activeMonitor;
    private FolderPoller? _activePoller;
    private int _watchGeneration;
    private bool _folderDirty;
    private readonly List<PanelVisit>[] _back;
    private readonly List<PanelVisit>[] _forward;
    private Location? _createParent;
    private JobKind _createKind;
    private Core.FileSystem.DestinationPathReview? _createEvidence;
    private string? _createProblem;
    private int _createGeneration;
    /// <summary>
    /// Each row number maps to a pair of actions, one that opens in a panel and one that previews.
    /// </summary>
    private readonly Dictionary<int, (Action OpenPanel, Action Preview)> _clickRows = new();
    private Page? _clickPage;
    private long _ctrlQAt;
    private bool _viewerMinimal;
    private CancellationTokenSource? _viewerLineStop;
    private long _viewerLineFailedAt;
    private bool _viewerDash;
    private bool _viewerPromptBackward;
    private bool _viewerSearchBackward;
    private System.Threading.Timer? _viewerFollow;
    private const string ViewerOptionsHint = "-S wraps, -N line numbers, -x tab stops, -M minimal view";
    private int _tabStop;
    private bool _markMaskSelect;
    private string? _operationDetailMessage;
    private TerminalTextField? _fieldOverride;
    private bool _decisionAsking;
    private string? _decisionProblem;
    private string? _cleanupProblem;
    /// <summary>
    /// Shown while the session waits to exit; its text says F10 then Enter keeps the program open.
    /// </summary>
    private const string ExitPendingWords = "LanteZo quits once its work is done, so nothing new starts. F10, then Enter keeps it open.";
    private Action? _openWhenListed;
    /// <summary>
    /// A readonly reference to a mutable set: entries can be added and removed, but the set itself
    /// is never replaced.
    /// </summary>
    private readonly HashSet<ListingModel> _deferredRefresh = [];
    private PermissionSnapshot? _darwinAcl;
    private CancellationTokenSource? _darwinAclStop;
    private string? _darwinAclProblem;
    private bool _darwinAclBusy;
    private int _darwinAclGeneration;
    private const string PermanentConfirmation = "delete";
    private LocalDeleteDraft? _deleteDraft;
    private LocalDeleteReview? _deleteReview;
    private bool _deletePermanent;
    private bool _deleteHidden;
    private bool _deleteCapture;
    private Dictionary<string, string>? _deleteLookAlikes;
    private IReadOnlySet<string> _deleteTwins = new HashSet<string>();
    private int _deleteGeneration;
    private int _deleteOffset;
    private int _deletePage;
    /// <summary>
    /// Static, so this counter is shared by every session in the process, unlike the per-session
    /// generation counters.
    /// </summary>
    private static int s_usageFactsGenerations;
    private LocalTerminalSession.UsageRun? _usage;
    private bool _usageDeleteReturn;
    /// <summary>
    /// Holds finished usage runs; the constant below caps the count at 4.
    /// </summary>
    private readonly List<LocalTerminalSession.UsageRun> _keptUsages = [];
    private const int MaxKeptUsages = 4;
    private LocalTerminalSession.UsageExportScreen? _usageExport;
    private Task? _usageExportTask;
    private int _panelMessageRows;
    private const int HelpKeyColumn = 15;
    private const char HelpKeyMark = '\t';
    private const string ExitPendingNotice = "[quits when idle: F10]";
    private int _detailRows;
    private ExtractReview? _extract;
    /// <summary>
    /// Keyed by a value tuple, whose equality compares both parts, so an entry matches only when
    /// both the cursor and the identity string are equal.
    /// </summary>
    private readonly Dictionary<(int Cursor, string Identity), TerminalEntryFacts> _facts = new();
    /// <summary>
    /// A list of generation and path pairs, so the same path can appear more than once with
    /// different generations.
    /// </summary>
    private readonly List<(int Generation, string Path)> _factsWanted = new();
    private readonly Dictionary<string, List<Action>> _hungTargetLanes = new();
    /// <summary>
    /// Each lane key maps to a busy flag, a next-allowed time and a backoff value held together in
    /// one tuple.
    /// </summary>
    private readonly Dictionary<string, (bool Busy, long NextAllowed, long Backoff)> _factsLanes = new();
    /// <summary>
    /// Forty hops.
    /// </summary>
    private const int MaxLinkHops = 40;
    private const int HexSampleRuns = 128;
    /// <summary>
    /// 4096 bytes, which is 4 KiB.
    /// </summary>
    private const int HexSampleBytes = 4096;
    private LocalTerminalSession.FileDiffScreen? _fileDiff;
    private TerminalHandoff? _handoff;
    private LocalTerminalSession.HexRun? _hex;
    private bool _hexQuitAfterClose;
    private long _hexOpening;
    private LocalTerminalSession.HexRecoveryRun? _hexRecovery;
    private string? _hiddenPath;
    private HiddenInventory? _hiddenInventory;
    private string? _hiddenProblem;
    private const string LeavingInspection = "Leaving this inspection; waiting for its read to stop.";
    private const string ChooseJournal = "Choose a journal to inspect. No bytes were changed.";
    private CancellationTokenSource? _hiddenStop;
    private int _hiddenGeneration;
    private int _hiddenFocus;
    private LocalTerminalSession.HiddenView _hiddenView;

    private TerminalHost? _host;
    private bool _hostSet;
    private bool _hostKitty;
    private TerminalBookmarks _bookmarks;
    private int _hotlistIndex;
    private string? _hotlistMessage;
    private int _hotlistCheck;
    private string? _hotlistChecking;
    private Action? _hotlistAnswer;
    private bool _showHidden;
    /// <summary>
    /// Twelve; the captured key list below is created with this as its starting capacity.
    /// </summary>
    private const int CapturedKeyLimit = 12;
    private readonly string? _keyProblem;
    private readonly bool _keyOverridesLoaded;
    /// <summary>
    /// The constructor argument is only the list's starting capacity; a List grows past it and does
    /// not enforce it as a maximum.
    /// </summary>
    private readonly List<string> _capturedKeys = new(CapturedKeyLimit);
    private bool _captureEscape;
    private LinkReview? _link;
    private const string LinkRefused = "Links are made between local folders: the items in the ACTIVE panel, the links in the TARGET folder.";
    private LinuxAclGrantReview? _linuxAcl;
    private CancellationTokenSource? _linuxAclStop;
    private string? _linuxAclProblem;
    private bool _linuxAclBusy;
    private int _linuxAclGeneration;
    private bool _linuxAclGroup;
    private bool _linuxAclDefault;
    private bool _linuxAclRemoveNamed;
    private byte _linuxAclRights;
    private bool _linuxAclFromForm;
    /// <summary>
    /// One listing mode per panel, two slots, each starting at the enum's default value.
    /// </summary>
    private readonly ListingMode[] _listingMode = new ListingMode[2];
    /// <summary>
    /// Column widths in terminal cells: the full size column is 2 cells wider than the compact one
    /// (8 against 6), and the full time column is 6 wider (13 against 7).
    /// </summary>
    private const int MinimumNameCells = 12;
    private const int FullSize = 8;
    private const int CompactSize = 6;
    private const int FullTime = 13;
    private const int CompactTime = 7;
    private const int ModeCells = 11;
    private const int OwnerCells = 9;
    /// <summary>
    /// One nullable slot per panel; a slot is null until a reading is stored, and a stored reading
    /// keeps the path and a time value beside the volume space.
    /// </summary>
    private readonly (string Path, FileSystemVolumeSpace Space, long At)?[] _panelSpace = new (string, FileSystemVolumeSpace, long)?[2];
    private readonly bool[] _panelSpaceReading = new bool[2];
    /// <summary>
    /// 10,000 milliseconds, ten seconds.
    /// </summary>
    private const long PanelSpaceKeepMilliseconds = 10_000;
    private FolderSizing? _sizing;
    private int _themeIndex;
    private ThemeChoice _themeBefore;
    private string? _themeMessage;
    /// <summary>
    /// Created only when MtpProvider.IsSupported is true and left null otherwise; not readonly, so
    /// the field can be reassigned later.
    /// </summary>
    private MtpProvider? _mtp = MtpProvider.IsSupported ? new MtpProvider() : null;
    private MtpCreateDraft? _mtpCreate;
    private string? _mtpCreateIdentity;
    private string? _mtpCreateProblem;
    private CancellationTokenSource? _mtpCreateStop;
    private int _mtpCreateGeneration;
    private MtpDeleteDraft? _mtpDelete;
    private CancellationTokenSource? _mtpDeleteStop;
    private int _mtpDeleteGeneration;
    private MtpRenameDraft? _mtpRename;
    private CancellationTokenSource? _mtpRenameStop;
    private int _mtpRenameGeneration;
    private MtpUploadDraft? _mtpUpload;
    private CancellationTokenSource? _mtpUploadStop;
    private int _mtpUploadGeneration;
    private PackReview? _pack;
    /// <summary>
    /// Starts with one Folder entry, so the palette properties below can read _entries[^1] from
    /// construction on; they throw if the list is ever emptied.
    /// </summary>
    private readonly List<PageEntry> _entries = [new(Page.Folder)];
    private int _pathCheck;
    /// <summary>
    /// Each lane name maps to its own check state.
    /// </summary>
    private readonly Dictionary<string, LocalTerminalSession.CheckLaneState> _checkLanes = new();
    private const string Dropped = "Nothing was done: what the key acted on changed while its folder was checked.";
    private int _checkingShownBy;
    private IUnixModeChangeReview? _permissionReview;
    private CancellationTokenSource? _permissionStop;
    private string? _permissionProblem;
    private bool _permissionBusy;
    private string? _permissionKeptMode;
    private int _permissionGeneration;
    private PermissionCurrentObservation _permissionCurrent;
    private string? _permissionCurrentProblem;
    private CancellationTokenSource? _permissionCurrentStop;
    private bool _permissionCurrentBusy;
    private int _permissionCurrentGeneration;
    private LocalTerminalSession.Recall _recall;
    private LocalTerminalSession.Completion _completion;
    private string? _propertiesPath;
    private string? _propertiesName;
    private ItemRef _propertiesSource;
    private string? _propertiesProblem;
    private LocalTerminalSession.PropertySnapshot _properties;
    private FileDetailsReport? _windowsProperties;
    private int _propertiesRevision;
    /// <summary>
    /// 32 × 1024 = 32,768 bytes.
    /// </summary>
    private const int QuickViewBytes = 32 * 1024;
    /// <summary>
    /// Ten thousand names.
    /// </summary>
    private const int QuickViewNames = 10_000;
    private bool _quickView;
    private LocalTerminalSession.QuickViewContent _quickContent;
    private string? _quickKey;
    private CancellationTokenSource? _quickStop;
    private LocalTerminalSession.DeviceScanView? _deviceScanView;
    private bool _deviceScanBusy;
    private (int Panel, Location Origin) _deviceScanOrigin;
    private IBlockSource? _deviceScanHeld;
    private IDisposable? _deviceScanHold;
    private bool _deviceScanned;
    private readonly List<string> _scanDevices = new();
    private LocalTerminalSession.RecoveryEvidenceView? _recoveryEvidence;
    private LocalTerminalSession.RecoverySearchView? _recoverySearchView;
    private ListingModel? _recoverySearchListing;
    private (RecoverySearchKind Kind, long Offset, int? Limit)? _recoverySearchRun;
    private long _rescanArmedAt;
    private EntryData? _registryEvidence;
    private Location? _registryEvidenceLocation;
    private LocalTerminalSession.RegistryCreateDraft? _registryCreate;
    private string? _registryCreateProblem;
    private LocalTerminalSession.RegistryKeyCopyDraft? _registryCopyKey;
    private LocalTerminalSession.RegistryKeyCopyEvidence _registryCopyKeyEvidence;
    private string? _registryCopyKeyProblem;
    private CancellationTokenSource? _registryCopyKeyStop;
    private int _registryCopyKeyGeneration;
    private bool _registryCopyKeyBusy;
    private LocalTerminalSession.RegistryValueCopyDraft? _registryCopyValue;
    private RegistryValueSnapshot _registryCopySnapshot;
    private string? _registryCopyDigest;
    private string? _registryCopyProblem;
    private CancellationTokenSource? _registryCopyStop;
    private int _registryCopyGeneration;
    private bool _registryCopyBusy;
    private LocalTerminalSession.RegistryKeyDeleteDraft? _registryDeleteKey;
    private LocalTerminalSession.RegistryKeyDeleteEvidence _registryDeleteKeyEvidence;
    private string? _registryDeleteKeyProblem;
    private CancellationTokenSource? _registryDeleteKeyStop;
    private int _registryDeleteKeyGeneration;
    private bool _registryDeleteKeyBusy;
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes, which is 4 MiB.
    /// </summary>
    private const int RegistryTerminalValueLimit = 4 * 1024 * 1024;
    private LocalTerminalSession.RegistryValueDeleteDraft? _registryDeleteValue;
    private RegistryValueSnapshot _registryDeleteSnapshot;
    private string? _registryDeleteDigest;
    private string? _registryDeleteProblem;
    private CancellationTokenSource? _registryDeleteStop;
    private int _registryDeleteGeneration;
    private bool _registryDeleteBusy;
    /// <summary>
    /// 4096, a far lower limit than the 4 MiB registry value limit above.
    /// </summary>
    private const int RegistryTerminalEditLimit = 4096;
    private LocalTerminalSession.RegistryValueEditDraft? _registryEditValue;
    /// <summary>
    /// A registry value edit keeps both the previous and the desired snapshots, each with a digest,
    /// alongside the old input text and a raw flag.
    /// </summary>
    private RegistryValueSnapshot _registryEditPrevious;
    private RegistryValueSnapshot _registryEditDesired;
    private string? _registryEditOldDigest;
    private string? _registryEditOldInput;
    private string? _registryEditNewDigest;
    private string? _registryEditProblem;
    private CancellationTokenSource? _registryEditStop;
    private int _registryEditGeneration;
    private bool _registryEditBusy;
    private bool _registryEditRaw;
    private LocalTerminalSession.RegistryNewValueDraft? _registryNewValue;
    private RegistryValueSnapshot _registryNewDesired;
    private string? _registryNewDigest;
    private string? _registryNewProblem;
    private int _registryNewTypeIndex;
    private LocalTerminalSession.RegistryKeyRenameDraft? _registryKeyRename;
    private LocalTerminalSession.RegistryKeyRenameEvidence _registryKeyRenameEvidence;
    private string? _registryKeyRenameProblem;
    private CancellationTokenSource? _registryKeyRenameStop;
    private int _registryKeyRenameGeneration;
    private bool _registryKeyRenameBusy;
    private LocalTerminalSession.RegistryValueRenameDraft? _registryRenameValue;
    private RegistryValueSnapshot _registryRenameSnapshot;
    private string? _registryRenameDigest;
    private string? _registryRenameProblem;
    private CancellationTokenSource? _registryRenameStop;
    private int _registryRenameGeneration;
    private bool _registryRenameBusy;
    private TerminalRemoteHost? _remote;
    private TerminalRemoteQuestion? _remoteQuestion;
    private readonly TerminalSecretField _remoteSecret = new();
    private int _remotePromptStep;
    private int _remoteOffset;
    private readonly List<string> _remoteReplies = new();
    private string? _remoteProblem;
    private readonly List<TerminalRemoteQuestion> _waitingQuestions = new();
    private LocalTerminalSession.RemoteWait _remoteWait;
    /// <summary>
    /// A nullable tuple pairing an id with a callback that answers whether something is still
    /// running.
    /// </summary>
    private (string Id, Func<bool> Running)? _pendingRemoteWait;
    private bool _viewerOpening;
    private long _inputSerial;
    private long _remoteShownAt;
    private int _questionRow;
    private LocalTerminalSession.RemoteEditScreen? _remoteEdit;
    private EditSessionStore? _editStore;
    private readonly object _editStoreGate = new();
    private readonly object _remoteCommitGate = new();
    /// <summary>
    /// The remote counterpart of the archive commit custody, differing only in its third type
    /// argument, IDisposable instead of the archive password.
    /// </summary>
    private readonly LanteZo.Edits.EditCommitCustody<Job, LanteZo.Core.Edit.EditCommitCopy, IDisposable> _remoteCommits = new();
    private readonly List<System.Threading.Tasks.Task> _remoteAcknowledgments = [];
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Threading.Tasks.Task, byte> _remoteEditTasks = new();
    private LocalTerminalSession.RetainedEditList _retainedEditList;
    private LocalTerminalSession.RemoteMutationReview? _remoteMutation;
    private string? _remoteMutationProblem;
    private Dictionary<string, string>? _remoteLookAlikes;
    private IReadOnlySet<string> _remoteTwins = new HashSet<string>();
    private Dictionary<int, LocalTerminalSession.RemoteDescendants>? _remoteDescendants;
    private CancellationTokenSource? _remoteDescendantStop;
    /// <summary>
    /// A long of 100,000.
    /// </summary>
    private const long RemoteDescendantLimit = 100_000;
    private LocalTerminalSession.RemoteTransferReview? _remoteTransfer;
    /// <summary>
    /// 200,000.
    /// </summary>
    private const int LookAlikeNeighbours = 200_000;
    private string? _fullNamesTitle;
    private string? _fullNamesKind;
    private bool _fullNamesWords;
    private IReadOnlyList<string> _fullNames = [];
    private int _fullNamesOffset;
    /// <summary>
    /// A ConditionalWeakTable holds its keys weakly, so a twins entry does not keep its
    /// ListingModel alive and goes away once that listing is collected.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ListingModel, LocalTerminalSession.ListingTwins> _listingTwins = new();
    private const int SearchTextFields = 2;
    private readonly LocalTerminalSession.SearchForm _searchForm;
    private LocalTerminalSession.SearchRun? _search;
    private string? _searchNotice;
    private const string ResultGone = "The result's folder, archive or server is no longer available.";
    private bool _compareSubfolders;
    private LocalTerminalSession.SyncReview? _sync;
    private CancellationTokenSource? _treeCompareStop;
    private string? _treeCompareFolder;
    private int _treeCompareFolders;
    private long _treeCompareShownAt;
    private int _systemCopyGeneration;
    private UndoReservation _undoReservation;
    private bool _undoMostRecent;
    private bool _undoNewer;
    private int _undoOffset;
    private int _undoPage;
    private Page _undoReturn;
    private UndoPlan _undoTwinsPlan;
    private IReadOnlySet<string> _undoTwins = new HashSet<string>();
    /// <summary>
    /// Readonly, so this key-style setting is fixed once construction ends; the key problem and
    /// override flags above are fixed the same way.
    /// </summary>
    private readonly bool _viKeys;
    private readonly TerminalMoves _moves;
    private (KeyChord Chord, Page Page)? _movePending;
    private string? _decisionViNote;
    private bool _viewerInspectMode;
    private bool _viewerInspectBusy;
    private InspectionLine[] _viewerInspectLines = [];
    private int _viewerInspectPan;
    private bool _viewerInspectCanPan;
    private string? _viewerInspectProblem;
    private CancellationTokenSource? _viewerInspectStop;
    private int _viewerInspectGeneration;
    private const string NoStaticFacts = "No bounded static facts are available for these held bytes.";
    private WindowsAccessGrantReview? _windowsGrant;
    private CancellationTokenSource? _windowsGrantStop;
    private string? _windowsGrantProblem;
    private bool _windowsGrantBusy;
    private int _windowsGrantGeneration;
    private WindowsGrantPreset _windowsGrantPreset;
    private bool _windowsGrantRemoving;
    private LocalTerminalSession.WindowsRemovalList _windowsRemovalList;
    private string? _windowsRemovalReadDigest;
    private int _windowsRemovalReadRules;
    private int _windowsRemovalShown;
    private bool _windowsRemovalFollows;
    private PermissionSnapshot? _windowsPermission;
    private string? _windowsPermissionProblem;
    private CancellationTokenSource? _windowsPermissionStop;
    private CancellationTokenSource? _windowsNamesStop;
    private PermissionPrincipalNames _windowsNames;
    private readonly Dictionary<Principal, PrincipalName> _windowsAccountNames = new();
    private readonly HashSet<Principal> _windowsNamesAsked = new();
    private bool _windowsPermissionBusy;
    private int _windowsPermissionGeneration;
    private const string FinishWord = "finish";
    private const string RollbackWord = "rollback";
    private WorkingSets _workingSetStore;
    private LocalTerminalSession.WorkingSetMode _workingSetMode;
    private ResultSet _workingSetCurrent;
    private ResultSet _workingSetRenameTarget;
    private ResultSet _workingSetDeleteTarget;
    private ItemRef[] _workingSetPending = [];
    private int _workingSetListIndex;
    private int _workingSetItemIndex;
    private string? _workingSetProblem;
    private Page _workingSetReturn;

    /// <summary>
    /// Reads the palette on the last page entry, or creates a new empty Palette on every read when
    /// that entry has none; values set through the properties below are then stored on a throwaway
    /// object and lost.
    /// </summary>
    private LocalTerminalSession.Palette ShownPalette => _entries[^1].Palette ?? new Palette();
    /// <summary>
    /// These members look like fields but are properties over ShownPalette, so each read follows
    /// whichever palette is on the top entry at that moment.
    /// </summary>
    private List<PanelAction> _actions => ShownPalette.Actions;
    /// <summary>
    /// The view and index setters write into the shown palette, so they take effect only while the
    /// top entry really has a palette attached.
    /// </summary>
    private List<PanelAction> _actionView { get => ShownPalette.View; set => ShownPalette.View = value; }
    private int _actionIndex { get => ShownPalette.Index; set => ShownPalette.Index = value; }
    private string _actionsTitle => ShownPalette.Title;
    private Func<string, PanelAction> _actionsTyped => ShownPalette.Typed;
    private bool _actionsForPage => ShownPalette.ForPage;

    /// <summary>
    /// Pushes the Actions overlay and attaches the given palette to the last entry, returning the
    /// same instance so the caller can keep filling it.
    /// </summary>
    private Palette PushPalette(Palette palette)
    {
        // The overlay is pushed first and the palette attached after it, so the palette lands on
        // whichever entry is last once the Actions overlay is in place.
        PushOverlay(LocalTerminalSession.Page.Actions);
        _entries[^1].Palette = palette;
        return palette;
    }
}
