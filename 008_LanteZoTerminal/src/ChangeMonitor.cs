namespace LanteZo.Terminal;

/// <summary>
/// A folder's change stamp: what kind of stamp it is (its scope), and the stamp itself, null where
/// the folder could not be read.
/// </summary>
internal readonly record struct DeviceChangeStamp(string Scope, object? Value)
{
    /// <summary>Whether two stamps of one scope tell of a change in between.</summary>
    internal static bool Different(DeviceChangeStamp before, DeviceChangeStamp after) => !Equals(before.Value, after.Value);
}

/// <summary>
/// Tells when a folder's entries change, at most once per <see cref="MinInterval"/>: a change
/// inside the interval is told when it ends. It only makes the panel prompt; the listing stays the
/// truth.
/// </summary>
internal sealed class ChangeMonitor : IDisposable
{
    private readonly object _gate = new();
    private readonly FileSystemWatcher _watcher;
    private readonly Action _changed;
    private readonly Timer _later;
    private long _lastTold = long.MinValue / 2;
    private bool _pending;
    private bool _disposed;

    private ChangeMonitor(string path, Action changed)
    {
        _changed = changed;
        _later = new Timer(_ => Tell(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                | NotifyFilters.LastWrite | NotifyFilters.Attributes,
        };
        _watcher.Created += (_, _) => Again();
        _watcher.Deleted += (_, _) => Again();
        _watcher.Changed += (_, _) => Again();
        _watcher.Renamed += (_, _) => Again();
        // A lost event buffer may have hidden any change, so it counts as one.
        _watcher.Error += (_, _) => Again();
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>The least time between two tellings; 300 ms unless the panel says otherwise.</summary>
    internal TimeSpan MinInterval { get; set; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Starts watching <paramref name="path"/>; throws when the folder cannot be watched.</summary>
    internal static ChangeMonitor Watch(string path, Action changed) => new(path, changed);

    /// <summary>Tells of a change as soon as the interval allows.</summary>
    internal void Again()
    {
        long wait;
        lock (_gate)
        {
            if (_disposed || _pending) return;
            wait = _lastTold + (long)MinInterval.TotalMilliseconds - Environment.TickCount64;
            if (wait > 0)
            {
                _pending = true;
                _later.Change(wait, Timeout.Infinite);
                return;
            }
            _lastTold = Environment.TickCount64;
        }
        _changed();
    }

    private void Tell()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _pending = false;
            _lastTold = Environment.TickCount64;
        }
        _changed();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _watcher.Dispose();
        _later.Dispose();
    }
}

/// <summary>
/// Checks a folder's change stamp at a steady interval, for folders whose file system tells no
/// change events, and tells when it differs from the last one seen.
/// </summary>
internal sealed class FolderPoller : IDisposable
{
    private readonly string _path;
    private readonly Action _changed;
    private readonly Timer _timer;
    private DeviceChangeStamp _last;
    private int _polling;

    internal FolderPoller(string path, TimeSpan interval, Action changed)
    {
        _path = path;
        _changed = changed;
        _last = TerminalLocalFacts.ChangeStamp(path);
        _timer = new Timer(_ => Poll(), null, interval, interval);
    }

    private void Poll()
    {
        // A slow stamp read is never overlapped by the next tick.
        if (Interlocked.Exchange(ref _polling, 1) != 0) return;
        try
        {
            var now = TerminalLocalFacts.ChangeStamp(_path);
            if (now.Scope == _last.Scope && DeviceChangeStamp.Different(_last, now))
            {
                _last = now;
                _changed();
            }
        }
        finally { Volatile.Write(ref _polling, 0); }
    }

    public void Dispose() => _timer.Dispose();
}
