using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LanteZo.Platform.Windows.Html;

/// <summary>
/// The decisions one page collection made, each with when it happened and on which thread:
/// the work is spread over several threads, so only the order, the gaps and the thread of each
/// entry show how the parts relate.
/// </summary>
internal sealed class PageLoadTimeline
{
    /// <summary>
    /// Only the newest entries are kept; older ones are dropped and counted.
    /// </summary>
    internal const int Capacity = 400;
    private readonly long _origin = Stopwatch.GetTimestamp();
    private readonly Queue<Entry> _entries = new();
    private readonly Lock _lock = new();
    private int _dropped;

    /// <summary>Time since this timeline began.</summary>
    public double ElapsedMilliseconds => Stopwatch.GetElapsedTime(_origin).TotalMilliseconds;

    public void Add(string text, string? name = null)
    {
        // Taken before the lock, so under contention the queue order can differ slightly from
        // timestamp order.
        var entry = new Entry(Stopwatch.GetTimestamp(), Environment.CurrentManagedThreadId, text, name);
        using var gate = _lock.EnterScope();
        _entries.Enqueue(entry);
        if (_entries.Count > Capacity) { _entries.Dequeue(); _dropped++; }
    }

    /// <summary>The number of entries currently kept.</summary>
    public int Count { get { using var gate = _lock.EnterScope(); return _entries.Count; } }

    /// <summary>A position in this timeline for <see cref="Describe"/> to cut off from; nothing is reset.</summary>
    public long Mark() => Stopwatch.GetTimestamp();

    /// <summary>The entries in arrival order, each with its offset from the start of this timeline.
    /// With nonzero <paramref name="since"/>, only the entries at or after that mark, and without
    /// the count of dropped entries.</summary>
    public string Describe(bool hashNames = false, long since = 0)
    {
        Entry[] entries;
        int dropped;
        using (var gate = _lock.EnterScope())
        {
            // Copied under the lock; formatting runs outside it, so adding is not blocked.
            entries = [.. _entries];
            dropped = _dropped;
        }
        var text = new StringBuilder();
        // Omitted with a mark, since the dropped entries may have preceded it anyway.
        if (dropped > 0 && since == 0) text.Append(CultureInfo.InvariantCulture, $"({dropped} earlier entries dropped)\n");
        foreach (var (timestamp, thread, entry, name) in entries)
        {
            // A since of 0 keeps every entry.
            if (timestamp < since) continue;
            var offset = Stopwatch.GetElapsedTime(_origin, timestamp).TotalMilliseconds;
            // Invariant culture, e.g. "+12.3 ms t7 text", whatever the user's locale.
            text.Append(CultureInfo.InvariantCulture, $"+{offset:0.0} ms t{thread} {entry}");
            // With hashNames, names pass through AppLog.P instead of appearing as given.
            if (name is not null) text.Append(' ').Append(hashNames ? LanteZo.Core.Diagnostics.AppLog.P(name) : name);
            text.Append('\n');
        }
        return text.ToString();
    }

    private readonly record struct Entry(long Timestamp, int Thread, string Text, string? Name);
}
