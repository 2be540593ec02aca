using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Platform;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// A session over the two folders <paramref name="paths"/> names, posting to <paramref name="owner"/>.
    /// A test may hand in its own job manager and provider registry; otherwise the session builds them
    /// from the paths: the local file system, archives and disk images.
    /// </summary>
    internal LocalTerminalSession(ITerminalSessionPaths paths, OwnerDispatcher owner, JobManager? jobs, ProviderRegistry? providers)
    {
        _paths = paths;
        _owner = owner;
        _admission = new object();
        _history = new TerminalPromptHistory(paths.PromptHistoryPath, ReportPromptHistoryNotSaved);
        _io = new DeviceIoScheduler(owner);
        _indexBudget = new IndexMemoryBudget(paths.ListingIndexBudgetBytes ?? 256L * 1024 * 1024);
        _recovery = new RecoveryProvider();
        _zip = new ZipProvider();
        _archives = new Archives.ArchiveProvider();
        _providers = providers ?? new ProviderRegistry(paths.LocalProvider ?? new LocalFileSystemProvider(), _zip, _archives, _recovery, new ResultSetProvider());
        if (_mtp is not null && !_providers.IsRegistered("mtp")) _providers.Register(_mtp);
        if (OperatingSystem.IsWindows() && !_providers.IsRegistered("reg")) _providers.Register(new LanteZo.Platform.Windows.WindowsRegistryProvider());
        _jobs = jobs ?? (paths is WindowsTerminalPaths windows ? windows.CreateJobs(windows.FileOperations, _providers)
            : ArchiveMutationHost.CreateUnixJobs(paths.FileOperations ?? new PortablePlatform().FileOperations, _providers,
            paths.Journals, paths.MutationOwner, paths.HeldJournals));
        ArchiveMutationHost.BindProviders(_jobs, _zip, _archives);
        _jobs.JobFinished += HandleJobFinished;
        _jobs.JobRetired += HandleJobRetired;
        _jobs.JobAdmissionRolledBack += HandleJobAdmissionRolledBack;
        _jobs.JobChanged += PostUpdate;

        // The keys: the command map with the user's overrides, and the vi layer they may switch on.
        var registry = new CommandRegistry();
        IReadOnlyDictionary<string, string[]>? overrides = null;
        var navigation = TerminalKeyOverrides.Navigation.Default;
        if (paths.KeyOverridesPath is { } keysPath)
        {
            overrides = TerminalKeyOverrides.Load(keysPath, registry, out var problem, out navigation);
            _keyProblem = problem.Length > 0 ? problem : null;
            _keyOverridesLoaded = File.Exists(keysPath) && _keyProblem is null;
        }
        _keymap = new Keymap(registry, overrides);
        _viKeys = navigation.Vi;
        // Movements come from the "move." entries and from the navigation object, which names them bare.
        var moves = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var (id, chords) in overrides ?? new Dictionary<string, string[]>())
            if (id.StartsWith("move.", StringComparison.Ordinal)) moves[id] = chords;
        foreach (var (name, chords) in navigation.Moves) moves["move." + name] = chords;
        _moves = moves.Count > 0 || _viKeys ? new TerminalMoves(_viKeys, moves, _keymap) : TerminalMoves.None;

        _hashField = new TerminalTextField();
        _helpField = new TerminalTextField();
        _searchForm = new SearchForm();

        // Each panel starts with one tab; the panel's history lists are its tab's.
        _panels = new ListingModel[2];
        _tabs = new List<PanelTab>[2];
        _tabIndex = new int[2];
        _top = new int[2];
        _back = new List<PanelVisit>[2];
        _forward = new List<PanelVisit>[2];
        for (var side = 0; side < 2; side++)
        {
            var tab = new PanelTab(NewListing(side));
            _tabs[side] = [tab];
            _panels[side] = tab.Listing;
            _back[side] = tab.Back;
            _forward[side] = tab.Forward;
        }

        _workingSetStore = paths.WorkingSetsFile is { } workingSets ? new WorkingSets(workingSets, ReportWorkingSetsNotSaved) : null!;
        RegisterDeviceRecovery();
        RegisterRemote();
        if (paths.StartupNotice is { } notice) _status = notice;
        else if (_keyProblem is { } keys) _status = "Key overrides were not used: " + keys;
        NoticeEndedWork();

        _panels[0].Load(Location.FileSystem(paths.Left), null);
        _panels[1].Load(Location.FileSystem(paths.Right), null);
        WatchActivePanel();
    }
}
