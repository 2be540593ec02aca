/*
 * Tracks one change hint per analysis root and turns their states into a cached status sentence.
 * Watch reserves a place in a process-wide budget of eight, then attaches a non-recursive
 * FileSystemWatcher whose events move the hint to PossiblyStale or WatchLost. Record adds a hint
 * whose state is already known, replacing watched hints with the same label. Every state change
 * bumps a version, and Describe rebuilds its text only when that version has moved.
 */
using System.IO;
using System.Linq;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// Best-effort hints for the persistent analysis roots. They never change or
/// revoke the retained snapshot and are deliberately not recursive.
/// </summary>
internal sealed class AnalysisRootChangeHints : IDisposable
{
    internal enum State
    {
        Watching,
        PossiblyStale,
        WatchLost,
        /// <summary>Source could not repeat the contents-read authority check.</summary>
        SourceUnverified,
        /// <summary>Repeatable source no longer matches the saved identity.</summary>
        IdentityMismatch,
        Unmonitored,
    }

    /// <summary>Renderer-independent budget shared with result watchers.</summary>
    private const int MaximumWatches = 8;

    /// <summary>
    /// Count of live watchers across all instances; Watch raises it and Release lowers it, so the
    /// limit applies process-wide.
    /// </summary>
    private static int s_active;

    private sealed class RootHint
    {
        private readonly Action _changed;
        private int _state;

        public RootHint(string label, State state, Action changed)
        {
            _changed = changed;
            _state = (int)state;
            Label = AnalysisNames.Display(label);
        }

        internal string Label { get; }
        internal State Current => (State)Volatile.Read(ref _state);
        internal FileSystemWatcher? Watcher;
        internal IDisposable? HandleBudget;

        internal void Changed()
        {
            // Only a hint still in Watching (value 0) moves to PossiblyStale and notifies. A burst
            // of file events therefore raises one invalidation and never overwrites WatchLost or a
            // recorded state.
            if (Interlocked.CompareExchange(ref _state, (int)State.PossiblyStale, 0) == 0)
                _changed();
        }

        internal void Lost()
        {
            // Any state becomes WatchLost, but the callback runs only on the first transition, so
            // repeated watcher errors invalidate the description once.
            if (Interlocked.Exchange(ref _state, (int)State.WatchLost) != (int)State.WatchLost)
                _changed();
        }
    }

    private readonly object _gate = new();
    private readonly List<RootHint> _roots = [];
    private int _version;
    private int _describedVersion = -1;
    private string? _description;
    private string? _staleDescription;
    private bool _disposed;

    private void InvalidateDescription() => Interlocked.Increment(ref _version);

    /// <summary>Records a now-known state, retiring any watcher it supersedes.</summary>
    internal void Record(string label, State state)
    {
        RootHint[] superseded;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            string display = AnalysisNames.Display(label);
            // Only watched hints with the same display label are replaced. They are collected here
            // so their watchers and budget places can be released after the lock is dropped.
            superseded = _roots
                .Where(root => root.Watcher is not null && root.Label == display)
                .ToArray();
            _roots.RemoveAll(root => root.Watcher is not null && root.Label == display);
            _roots.Add(new RootHint(
                label,
                state,
                InvalidateDescription));
            InvalidateDescription();
        }

        foreach (var root in superseded)
            Release(root);
    }

    internal bool Watch(string directory, string label)
    {
        int active;
        // This compare-and-swap loop reserves a budget place before any watcher exists. With 8
        // already active it returns false; otherwise it retries until its increment wins against
        // concurrent callers.
        do
        {
            active = Volatile.Read(in s_active);
            if (active >= MaximumWatches)
                return false;
        }
        while (Interlocked.CompareExchange(ref s_active, active + 1, active)
               != active);

        RootHint hint;
        hint = new RootHint(label, State.Watching, InvalidateDescription);
        try
        {
            // The native handle budget is taken before the watcher is built. If a later step
            // throws, including the disposed check under the lock, Release undoes whatever was
            // set, along with the place reserved above.
            hint.HandleBudget = AnalysisNativeHandles.Acquire();
            var watcher = new FileSystemWatcher(directory)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName |
                               NotifyFilters.DirectoryName |
                               NotifyFilters.Attributes |
                               NotifyFilters.Size |
                               NotifyFilters.LastWrite |
                               NotifyFilters.Security
            };
            hint.Watcher = watcher;
            watcher.Created += (_, _) => hint.Changed();
            watcher.Deleted += (_, _) => hint.Changed();
            watcher.Changed += (_, _) => hint.Changed();
            watcher.Renamed += (_, _) => hint.Changed();
            watcher.Error += (_, _) => hint.Lost();
            watcher.EnableRaisingEvents = true;

            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _roots.Add(hint);
                InvalidateDescription();
            }

            return true;
        }
        catch (Exception error) when (error is IOException or
                                           UnauthorizedAccessException or
                                           ArgumentException or
                                           NotSupportedException)
        {
            // Expected failures to watch a directory, such as a missing or inaccessible path,
            // return the reserved place and answer false.
            Release(hint);
            return false;
        }
        catch
        {
            Release(hint);
            throw;
        }
    }

    /// <summary>
    /// Always lowers the shared count, so it is only passed hints that reserved a place in Watch.
    /// </summary>
    private static void Release(RootHint hint)
    {
        hint.Watcher?.Dispose();
        hint.HandleBudget?.Dispose();
        Interlocked.Decrement(ref s_active);
    }

    internal string? Describe()
    {
        lock (_gate)
        {
            if (_disposed || _roots.Count == 0)
                return null;

            // The cached text is reused while no hint has been added or changed state since it was
            // built.
            int version = Volatile.Read(in _version);
            if (version == _describedVersion)
                return _description;

            var roots = _roots
                .Select(root => (Label: root.Label, State: root.Current))
                .ToArray();
            var changed = roots.Where(root => root.State is
                State.PossiblyStale or State.WatchLost or
                State.SourceUnverified or State.IdentityMismatch)
                .Select(root => root.Label + root.State switch
                {
                    State.WatchLost => " (change notifications were interrupted)",
                    State.IdentityMismatch => " (source identity changed)",
                    State.SourceUnverified => " (source could not be revalidated)",
                    _ => ""
                })
                .ToArray();
            // At most six changed labels are named; with eight changed, the text lists six and
            // adds " and 2 more."
            string prefix = changed.Length == 0
                ? ""
                : "Possibly stale: " + string.Join(", ", changed.Take(6)) +
                  (changed.Length > 6
                      ? $" and {changed.Length - 6} more."
                      : ".") +
                  " Refresh a folder or rescan the locations to record new observations. ";
            _staleDescription = prefix.Length == 0 ? null : prefix.TrimEnd();
            // Hints in Watching or PossiblyStale count as monitored and all other states do not,
            // so three such hints among five roots read "3 of 5".
            int monitored = roots.Count(root => root.State is State.Watching or State.PossiblyStale);
            string watching = monitored == 0
                ? "Live change hints are unavailable for these locations."
                : $"Direct changes watched at {monitored:N0} of {roots.Length:N0} selected locations. Other changes can go undetected.";
            _description = prefix + watching;
            _describedVersion = version;
            return _description;
        }
    }

    /// <summary>Current stale warning for one explicit refresh, if any.</summary>
    internal string? DescribeStale()
    {
        lock (_gate)
        {
            // Describe runs under the same reentrant lock, so the stale text is rebuilt from
            // current state before it is returned. With no roots, or after disposal, the answer is
            // null.
            return Describe() is null ? null : _staleDescription;
        }
    }

    public void Dispose()
    {
        RootHint[] roots;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;

            roots = [.. _roots];
            _roots.Clear();
        }

        List<Exception>? failures = null;
        foreach (var root in roots)
        {
            // Hints added by Record never reserved a watcher or a budget place, so skipping them
            // keeps the shared count accurate.
            if (root.Watcher is null)
                continue;
            try
            {
                Release(root);
            }
            catch (Exception error)
            {
                (failures ??= []).Add(
                    AnalysisCloseUnconfirmedException.From(error));
            }
        }

        if (failures is not null)
            throw new AggregateException(failures);
    }
}
