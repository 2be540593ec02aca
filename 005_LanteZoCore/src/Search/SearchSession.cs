using System.Text;
using System.Text.RegularExpressions;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Search;

/// <summary>
/// One run of a Find: walks the roots folder by folder on each folder's device queue, adds every
/// match to the result set as it is found, and logs what it could not search. Links are not
/// followed. The walk stops after <see cref="MaxFolders"/> folders.
/// </summary>
public sealed class SearchSession
{
    /// <summary>The most folders one search reads.</summary>
    public const long MaxFolders = 1_000_000;

    /// <summary>The largest file whose text is searched.</summary>
    public const long MaxTextBytes = 256L * 1024 * 1024;

    private readonly SearchQuery _query;
    private readonly ResultSet _results;
    private readonly DeviceIoScheduler _io;
    private readonly List<SearchLogEntry> _log = [];
    private readonly Regex? _text;
    private CancellationTokenSource? _skip;
    private int _matches;
    private volatile string? _current;

    /// <summary>Files whose name (and text, when asked) were tested; read with Interlocked.</summary>
    public long FilesExamined;

    /// <summary>Folders listed so far; read with Interlocked.</summary>
    public long FoldersVisited;

    public SearchSession(SearchQuery query, ResultSet results, DeviceIoScheduler io)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        _results = results ?? throw new ArgumentNullException(nameof(results));
        _io = io ?? throw new ArgumentNullException(nameof(io));
        _text = query.BuildTextPattern();
    }

    public int Matches => Volatile.Read(ref _matches);

    /// <summary>The folder being read, or null between folders.</summary>
    public string? CurrentFolder => _current;

    /// <summary>True when the search ended at its folder limit.</summary>
    public bool StoppedEarly { get; private set; }

    /// <summary>True when a text pattern took too long on some line, so that line was not matched.</summary>
    public bool RegexTimedOut { get; private set; }

    public IReadOnlyList<SearchLogEntry> Log
    {
        get { lock (_log) return [.. _log]; }
    }

    public int Inaccessible
    {
        get { lock (_log) return _log.Count(entry => entry.Kind is SearchLogKind.Inaccessible or SearchLogKind.Unreadable); }
    }

    /// <summary>Checks a query before it runs; <paramref name="problem"/> says what is wrong.</summary>
    public static bool TryValidate(SearchQuery query, ref string? problem)
    {
        if (query.WithinResults.Count == 0 && query.Roots.Count == 0) { problem = "Choose a folder to search."; return false; }
        foreach (var root in query.Roots)
            if (!Path.IsPathFullyQualified(root)) { problem = "Search roots must be full local paths."; return false; }
        if (query.ArchiveRoot is not null && (query.Archives is null || query.Roots.Count != 1))
        { problem = "An archive is searched from its one archive file, with archive reading on."; return false; }
        if (query.Text is { Length: 0 }) { problem = "Enter the text to find, or clear the text field."; return false; }
        if (query.Text is not null && query.Regex)
        {
            try { _ = query.BuildTextPattern(); }
            catch (ArgumentException error) { problem = "The regular expression is not valid: " + error.Message; return false; }
        }
        if (!NativeSearchPredicates.Validate(query, out var invalid)) { problem = invalid; return false; }
        return true;
    }

    /// <summary>Runs the search to its end (or until <paramref name="ct"/> stops it); the result set is complete only after a whole walk.</summary>
    public async Task Start(CancellationToken ct = default)
    {
        try
        {
            if (_query.WithinResults.Count > 0) await SearchWithinAsync(ct).ConfigureAwait(false);
            else if (_query.ArchiveRoot is { } archive) SearchArchive(ItemRef.ForFileSystemPath(_query.Roots[0], EntryKind.File), archive, ct);
            else
            {
                var pending = new Stack<string>(_query.Roots.Reverse());
                while (pending.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    if (Interlocked.Read(ref FoldersVisited) >= MaxFolders) { StoppedEarly = true; return; }
                    var folder = pending.Pop();
                    foreach (var child in await ReadFolderAsync(folder, ct).ConfigureAwait(false))
                        pending.Push(child);
                }
            }
            if (!StoppedEarly) _results.Complete();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { _current = null; }
    }

    /// <summary>Runs the search on the calling thread.</summary>
    public void Run(CancellationToken ct) => Start(ct).GetAwaiter().GetResult();

    /// <summary>Leaves the folder being read; its rest is logged as skipped. A folder that ended meanwhile has
    /// disposed its source, and there is nothing left to skip.</summary>
    public void SkipCurrentFolder()
    {
        try { Volatile.Read(ref _skip)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Tests one folder's entries on its device queue; returns the subfolders still to read.</summary>
    private async Task<List<string>> ReadFolderAsync(string folder, CancellationToken ct)
    {
        _current = folder;
        using var skip = new CancellationTokenSource();
        Volatile.Write(ref _skip, skip);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, skip.Token);
        try
        {
            return await _io.Run(PathUtil.GetDeviceKey(folder), IoPriority.Background, token =>
            {
                var subfolders = new List<string>();
                Interlocked.Increment(ref FoldersVisited);
                IEnumerable<FileSystemInfo> entries;
                try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = 0 }); }
                catch (DirectoryNotFoundException error) { Note(SearchLogKind.Vanished, folder, error.Message); return subfolders; }
                catch (Exception error) when (error is UnauthorizedAccessException or IOException) { Note(SearchLogKind.Inaccessible, folder, error.Message); return subfolders; }
                try
                {
                    foreach (var info in entries)
                    {
                        token.ThrowIfCancellationRequested();
                        var entry = LocalFileSystemProvider.ToEntry(info);
                        if (!_query.IncludeHidden && entry.Has(EntryFlags.Hidden)) continue;
                        var directory = entry.IsContainer;
                        if (directory && _query.Recursive)
                        {
                            if (entry.Has(EntryFlags.Link | EntryFlags.ReparsePoint)) Note(SearchLogKind.Excluded, info.FullName, "Links are not followed.");
                            else subfolders.Add(info.FullName);
                        }
                        Test(Location.FileSystem(folder), entry, info.FullName, token);
                    }
                }
                catch (Exception error) when (error is UnauthorizedAccessException or IOException)
                {
                    Note(SearchLogKind.Inaccessible, folder, error.Message);
                }
                return subfolders;
            }, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (skip.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            Note(SearchLogKind.Skipped, folder, "Skipped while it was read.");
            return [];
        }
        finally { Interlocked.CompareExchange(ref _skip, null, skip); }
    }

    private async Task SearchWithinAsync(CancellationToken ct)
    {
        foreach (var (item, detail) in _query.WithinResults)
        {
            ct.ThrowIfCancellationRequested();
            if (item.FileSystemPath is not { } path)
            {
                // An archive member is tested by its name alone.
                if (_text is null && NameMatches(item.Name, item.IsContainer)) Match(item, detail);
                continue;
            }
            await _io.Run(PathUtil.GetDeviceKey(path), IoPriority.Background, token =>
            {
                try
                {
                    FileSystemInfo info = item.IsContainer ? new DirectoryInfo(path) : new FileInfo(path);
                    if (!info.Exists) { Note(SearchLogKind.Vanished, path, "No longer there."); return true; }
                    Test(item.Parent, LocalFileSystemProvider.ToEntry(info), path, token, item.RelativeFolder);
                }
                catch (Exception error) when (error is UnauthorizedAccessException or IOException)
                {
                    Note(SearchLogKind.Inaccessible, path, error.Message);
                }
                return true;
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Tests one entry and, for an archive with archive reading on, its members; a result searched within keeps its folder.</summary>
    private void Test(Location parent, EntryData entry, string path, CancellationToken ct, string? relativeFolder = null)
    {
        var directory = entry.IsContainer;
        if (!directory) Interlocked.Increment(ref FilesExamined);
        if (IsMatch(entry, path, ct)) Match(ItemRef.FromEntry(parent, entry, relativeFolder ?? RelativeFolder(parent.Path)), path);
        if (!directory && _query.Archives is not null && _text is null)
            SearchArchive(ItemRef.FromEntry(parent, entry), null, ct);
    }

    private void SearchArchive(ItemRef archive, Location? within, CancellationToken ct)
    {
        try
        {
            var members = _query.Archives?.Members(archive, within, _query.Recursive, ct);
            if (members is null) return;
            foreach (var (item, path) in members)
            {
                ct.ThrowIfCancellationRequested();
                if (!item.IsContainer) Interlocked.Increment(ref FilesExamined);
                if (NameMatches(item.Name, item.IsContainer) && (item.IsContainer ? _query.IncludeDirectories : true)) Match(Member(item, path), path);
            }
        }
        // An archive's reader may throw its library's own errors for a damaged archive (a truncated 7z), so any
        // failure but a stop leaves that archive not searched, as a panel shows the failure of its listing.
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Note(SearchLogKind.ArchiveIssue, archive.FileSystemPath ?? archive.ToString(), error.Message);
        }
    }

    private bool IsMatch(EntryData entry, string path, CancellationToken ct)
    {
        var directory = entry.IsContainer;
        if (directory && !_query.IncludeDirectories) return false;
        if (!NameMatches(entry.Name, directory)) return false;
        var attributes = (FileAttributes)entry.Attributes;
        if ((attributes & _query.AttributesSet) != _query.AttributesSet || (attributes & _query.AttributesClear) != 0) return false;
        if (_query.CarriesHiddenData is { } kind && !CarriesHiddenData(path, kind)) return false;
        if (_text is null) return true;
        return !directory && !entry.Has(EntryFlags.Link | EntryFlags.SpecialFile) && TextMatches(path, entry.Size, ct);
    }

    private bool NameMatches(string name, bool directory) =>
        _query.Names is not { } mask || (mask.Shows(name, directory) && (!directory || mask.NamesFolder(name)));

    /// <summary>Whether the file holds alternate data streams (Windows) or extended attributes (Unix) of the kind asked.</summary>
    private bool CarriesHiddenData(string path, string kind)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return false;
            var names = new byte[64 * 1024];
            var length = ListAttributes(path, names);
            if (length <= 0) return false;
            foreach (var name in Encoding.UTF8.GetString(names, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries))
                if (kind.Length == 0 || name.StartsWith(kind, StringComparison.Ordinal)) return true;
            return false;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            Note(SearchLogKind.Unreadable, path, "Extended attributes cannot be listed here.");
            return false;
        }
    }

    private static int ListAttributes(string path, byte[] buffer) =>
        OperatingSystem.IsMacOS() ? MacListAttributes(path, buffer, buffer.Length, 1) : LinuxListAttributes(path, buffer, buffer.Length);

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "llistxattr", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int LinuxListAttributes(string path, byte[] list, int size);

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "listxattr", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int MacListAttributes(string path, byte[] list, int size, int options);

    /// <summary>Reads the file line by line until a line matches the text pattern.</summary>
    private bool TextMatches(string path, long size, CancellationToken ct)
    {
        if (size > MaxTextBytes) { Note(SearchLogKind.Excluded, path, "Larger than the text search limit."); return false; }
        try
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var lines = 0;
            while (reader.ReadLine() is { } line)
            {
                if ((++lines & 1023) == 0) ct.ThrowIfCancellationRequested();
                try { if (_text!.IsMatch(line)) return true; }
                catch (RegexMatchTimeoutException) { RegexTimedOut = true; }
            }
            return false;
        }
        catch (FileNotFoundException error) { Note(SearchLogKind.Vanished, path, error.Message); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Note(SearchLogKind.Unreadable, path, error.Message); }
        return false;
    }

    /// <summary>A found item's folder relative to the searched root it lies under, as a result records it; null in a root.</summary>
    private string? RelativeFolder(string folder) => _query.Roots.Select(root => Path.GetRelativePath(root, folder))
        .FirstOrDefault(relative => relative != "." && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative));

    /// <summary>A member recorded, as a local match is, with its folder relative to the root it lies under, through its archive.</summary>
    private ItemRef Member(ItemRef item, string path) =>
        item.RelativeFolder is not null || RelativeFolder(Path.GetDirectoryName(path) ?? path) is not { } folder ? item
        : new(item.Parent, item.Name, item.Kind, item.Size, item.Modified)
        {
            RelativeFolder = folder, Flags = item.Flags, Ordinal = item.Ordinal, NativeReparseTag = item.NativeReparseTag,
            NativeAttributes = item.NativeAttributes, SupplementarySourceIdentity = item.SupplementarySourceIdentity,
            ArchiveRevision = item.ArchiveRevision, ArchiveMutationProblem = item.ArchiveMutationProblem,
            ArchiveSourceToken = item.ArchiveSourceToken, ArchiveSourceIdentity = item.ArchiveSourceIdentity,
            RecoverySourceToken = item.RecoverySourceToken, RecoverySourceIdentity = item.RecoverySourceIdentity,
            RecoveryEvidence = item.RecoveryEvidence, RecoveryDetails = item.RecoveryDetails, ProviderSourceIdentity = item.ProviderSourceIdentity,
        };

    private void Match(ItemRef item, string path)
    {
        _results.Add(item, path);
        Interlocked.Increment(ref _matches);
    }

    private void Note(SearchLogKind kind, string path, string message)
    {
        lock (_log) _log.Add(new SearchLogEntry(kind, path, message));
    }
}
