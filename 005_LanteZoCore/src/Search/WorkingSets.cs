using System.Text.Json.Serialization;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.Core.Search;

/// <summary>
/// The account's named working sets: result sets that keep references to items (never the items
/// themselves) across sessions, saved in one JSON file. A file that could not be read as it is
/// leaves the store read-only, so a save never overwrites sets it did not load.
/// </summary>
public sealed class WorkingSets : IDisposable
{
    /// <summary>The most references one set keeps.</summary>
    public const int MaxReferences = 10_000;

    /// <summary>The longest set name.</summary>
    public const int MaxNameLength = 80;

    private const int Schema = 1;
    private const string IdPrefix = "working-set-";

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Action<Exception> _notSaved;
    private readonly List<ResultSet> _sets = [];
    private bool _disposed;

    /// <param name="path">The JSON file the sets are kept in.</param>
    /// <param name="notSaved">Told, on the saving thread, when a change could not be written.</param>
    public WorkingSets(string path, Action<Exception> notSaved)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _path = path;
        _notSaved = notSaved ?? throw new ArgumentNullException(nameof(notSaved));
        var state = JsonFileStore.Load(path, WorkingSetsJsonContext.Default.WorkingSetsState, Schema, () => new WorkingSetsState(), out var status);
        // Only a file read as it is, or no file yet, may be written over.
        IsReadOnly = status is not (StateLoadStatus.Loaded or StateLoadStatus.Missing);
        foreach (var saved in state.Sets ?? [])
        {
            if (string.IsNullOrEmpty(saved.Id) || !saved.Id.StartsWith(IdPrefix, StringComparison.Ordinal)
                || _sets.Exists(set => set.Id == saved.Id))
                continue;
            var set = new ResultSet(saved.Id, saved.Title ?? "", "Working set");
            foreach (var reference in saved.Items ?? [])
                if (reference?.Item is { } item) set.Add(item, reference.Path ?? ShownPath(item));
            set.Complete();
            Watch(set);
        }
    }

    public bool IsReadOnly { get; }

    /// <summary>The sets in the order they were created.</summary>
    public IReadOnlyList<ResultSet> All { get { lock (_gate) return _sets.ToArray(); } }

    /// <summary>The set a "results" location shows, or null when it shows no kept set.</summary>
    public ResultSet? Get(Location location)
    {
        if (!ResultSetProvider.IsWorkingSet(location)) return null;
        lock (_gate) return _sets.Find(set => set.Id == location.Path);
    }

    /// <summary>The base name, or the base name with the first free number ("Working set 2").</summary>
    public string SuggestName(string baseName)
    {
        lock (_gate)
        {
            var name = baseName;
            for (var number = 2; Taken(name, null); number++)
                name = baseName + " " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return name;
        }
    }

    /// <summary>Why <paramref name="name"/> cannot name a set (other than <paramref name="renaming"/>), or null when it can.</summary>
    public string? ValidateName(string name, ResultSet? renaming)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Type a name for the set.";
        if (name.Length > MaxNameLength) return $"A set name has at most {MaxNameLength} characters.";
        if (name.Any(char.IsControl)) return "A set name cannot hold control characters.";
        if (name != name.Trim()) return "A set name cannot start or end with spaces.";
        lock (_gate) return Taken(name, renaming) ? "Another set already has this name." : null;
    }

    /// <summary>Creates an empty set and saves it; ArgumentException when the name is refused.</summary>
    public ResultSet Create(string name)
    {
        RequireWritable();
        if (ValidateName(name, null) is { } problem) throw new ArgumentException(problem, nameof(name));
        var set = new ResultSet(IdPrefix + Guid.NewGuid().ToString("N"), name, "Working set");
        set.Complete();
        lock (_gate) Watch(set);
        Save();
        return set;
    }

    public void Rename(ResultSet set, string name)
    {
        RequireWritable();
        if (ValidateName(name, set) is { } problem) throw new ArgumentException(problem, nameof(name));
        lock (_gate)
        {
            if (!_sets.Contains(set)) throw new ArgumentException("This set is no longer kept.", nameof(set));
            set.Title = name;
        }
        Save();
    }

    /// <summary>
    /// Adds references to <paramref name="items"/>; those already in the set, and those past the
    /// set's limit, are skipped. Returns how many were added.
    /// </summary>
    public int Add(ResultSet set, IEnumerable<ItemRef> items)
    {
        RequireWritable();
        var added = 0;
        lock (_gate)
        {
            if (!_sets.Contains(set)) throw new ArgumentException("This set is no longer kept.", nameof(set));
            foreach (var item in items)
            {
                if (set.Count >= MaxReferences) break;
                if (set.Contains(item)) continue;
                set.Add(item, ShownPath(item));
                added++;
            }
        }
        if (added > 0) Save();
        return added;
    }

    /// <summary>Forgets the sets and their references; the items they name stay.</summary>
    public void Delete(IEnumerable<ResultSet> sets)
    {
        RequireWritable();
        var removed = false;
        lock (_gate)
            foreach (var set in sets)
                if (_sets.Remove(set))
                {
                    set.Changed -= Save;
                    removed = true;
                }
        if (removed) Save();
    }

    private bool Taken(string name, ResultSet? except) =>
        _sets.Exists(set => set != except && string.Equals(set.Title, name, StringComparison.CurrentCultureIgnoreCase));

    private void Watch(ResultSet set)
    {
        _sets.Add(set);
        // A reference removed or re-pointed through the set itself is kept too.
        set.Changed += Save;
    }

    /// <summary>Stops keeping changes: every change so far is already saved.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var set in _sets) set.Changed -= Save;
        }
    }

    private void RequireWritable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsReadOnly) throw new InvalidOperationException("The working set state is read-only.");
    }

    /// <summary>The path shown for a reference: the local path, else the container's path and the path inside it.</summary>
    private static string ShownPath(ItemRef item)
    {
        if (item.FileSystemPath is { } path) return path;
        var inner = item.Parent.Path.Trim('/', '\\');
        var name = inner.Length == 0 ? item.Name : inner + "/" + item.Name;
        return item.Parent.Container is { } container ? container.Path.TrimEnd('/', '\\') + "/" + name
            : (item.Parent.Path.StartsWith('/') ? "/" : "") + name;
    }

    private void Save()
    {
        if (IsReadOnly) return;
        try
        {
            lock (_gate)
            {
                if (_disposed) return;
                var state = new WorkingSetsState
                {
                    Sets = _sets.Select(set => new WorkingSetState
                    {
                        Id = set.Id,
                        Title = set.Title,
                        Items = set.Snapshot().Select(row => new WorkingSetReference { Item = row.Item1, Path = row.Item2 }).ToList(),
                    }).ToList(),
                };
                JsonFileStore.Save(_path, state, WorkingSetsJsonContext.Default.WorkingSetsState);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _notSaved(error);
        }
    }
}

internal sealed class WorkingSetsState : IVersionedState
{
    public int SchemaVersion { get; set; } = 1;
    public List<WorkingSetState>? Sets { get; set; } = [];
}

internal sealed class WorkingSetState
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public List<WorkingSetReference>? Items { get; set; } = [];
}

internal sealed class WorkingSetReference
{
    public ItemRef? Item { get; set; }
    public string? Path { get; set; }
}

[JsonSerializable(typeof(WorkingSetsState))]
internal sealed partial class WorkingSetsJsonContext : JsonSerializerContext;
