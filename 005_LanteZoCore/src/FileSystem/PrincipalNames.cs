namespace LanteZo.Core.FileSystem;

/// <summary>
/// A bounded cache of principal names. Peek never starts a lookup; Request starts at most one
/// lookup per principal on the thread pool, with at most the given number running at once, and
/// Changed is raised when a result is stored. An Unavailable answer may be asked again after 30
/// seconds. The least recently used finished entries are dropped beyond the entry or character
/// bound.
/// </summary>
public sealed class PrincipalNames : IDisposable
{
    private const long RetryMilliseconds = 30_000;

    private readonly IOwnership _source;
    private readonly Func<long> _clock;
    private readonly int _maxEntries;
    private readonly long _maxCharacters;
    private readonly SemaphoreSlim _running;
    private readonly object _gate = new();
    private readonly Dictionary<Principal, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _recent = new();
    private long _characters;
    private bool _disposed;

    public PrincipalNames(IOwnership source, Func<long> clock, int maxEntries, int maxCharacters, int maxConcurrent)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCharacters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxConcurrent);
        _source = source;
        _clock = clock;
        _maxEntries = maxEntries;
        _maxCharacters = maxCharacters;
        _running = new SemaphoreSlim(maxConcurrent, maxConcurrent);
    }

    /// <summary>Raised on a pool thread after a lookup result is stored.</summary>
    public event Action? Changed;

    /// <summary>The cached name, or Missing when none is cached; never starts a lookup.</summary>
    public PrincipalName Peek(Principal principal)
    {
        lock (_gate)
            return _entries.TryGetValue(principal, out var node) ? node.Value.Name : new PrincipalName(NameStatus.Missing);
    }

    /// <summary>
    /// The cached name when it is final; otherwise starts one lookup and answers Pending.
    /// </summary>
    public PrincipalName Request(Principal principal)
    {
        lock (_gate)
        {
            if (_disposed) return new PrincipalName(NameStatus.Unavailable, Message: "Name lookup has stopped.");
            if (_entries.TryGetValue(principal, out var node))
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                var cached = node.Value;
                if (cached.Name.Status != NameStatus.Unavailable || _clock() - cached.StoredAt < RetryMilliseconds)
                    return cached.Name;
                Forget(node);
            }
            Store(principal, new PrincipalName(NameStatus.Pending), pending: true);
        }
        _ = Task.Run(() => LookUp(principal));
        return new PrincipalName(NameStatus.Pending);
    }

    private async Task LookUp(Principal principal)
    {
        PrincipalName name;
        await _running.WaitAsync().ConfigureAwait(false);
        try
        {
            name = _source.LookUp(principal);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            name = new PrincipalName(NameStatus.Unavailable, Message: "The account lookup failed: " + error.Message);
        }
        finally
        {
            _running.Release();
        }
        lock (_gate)
        {
            if (_disposed) return;
            if (_entries.TryGetValue(principal, out var node)) Forget(node);
            Store(principal, name, pending: false);
        }
        Changed?.Invoke();
    }

    private void Store(Principal principal, PrincipalName name, bool pending)
    {
        var entry = new Entry(principal, name, _clock(), pending, Characters(principal, name));
        _entries[principal] = _recent.AddFirst(entry);
        _characters += entry.Characters;
        // Pending entries stay until their lookup finishes, so only finished ones are dropped.
        var candidate = _recent.Last;
        while ((_entries.Count > _maxEntries || _characters > _maxCharacters) && candidate is not null)
        {
            var previous = candidate.Previous;
            if (!candidate.Value.Pending && candidate.Value.Principal != principal) Forget(candidate);
            candidate = previous;
        }
    }

    private void Forget(LinkedListNode<Entry> node)
    {
        _recent.Remove(node);
        _entries.Remove(node.Value.Principal);
        _characters -= node.Value.Characters;
    }

    private static long Characters(Principal principal, PrincipalName name)
        => principal.Id.Length + principal.Authority.Length + (name.Name?.Length ?? 0) + (name.Type?.Length ?? 0)
           + (name.Message?.Length ?? 0);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _entries.Clear();
            _recent.Clear();
            _characters = 0;
        }
        Changed = null;
    }

    private sealed record Entry(Principal Principal, PrincipalName Name, long StoredAt, bool Pending, long Characters);
}
