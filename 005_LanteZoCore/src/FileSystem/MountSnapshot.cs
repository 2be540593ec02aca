/*
 * Maps paths to the deepest mount point that contains them, from one fixed list of mount entries.
 * Lookups walk the path upward one component at a time, using span-keyed dictionary lookups. For
 * per-share mounts, KeyFor adds the first component below the mount to the key. These keys are
 * interned in a bounded concurrent cache.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;

namespace LanteZo.Core.FileSystem;

internal sealed class MountSnapshot
{
    /// <summary>
    /// Has no entries, so every lookup resolves to "/".
    /// </summary>
    internal static readonly MountSnapshot Empty = new([], false);

    private const string Root = "/";
    /// <summary>
    /// Upper bound on cached share keys. Past it, keys are still returned but no longer stored.
    /// </summary>
    private const int MostShareKeys = 4096;

    private readonly Dictionary<string, Mount> _mounts;
    private readonly Dictionary<string, Mount>.AlternateLookup<ReadOnlySpan<char>> _lookup;
    private readonly ConcurrentDictionary<string, string> _shareKeys = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _shareLookup;
    private int _shareCount;

    internal MountSnapshot(IEnumerable<MountEntry> mounts, bool ignoreCase)
    {
        _mounts = new Dictionary<string, Mount>(
            ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var (point, type) in mounts)
        {
            if (point is not { Length: > 0 } || point[0] != '/')
                continue; // A mount outside the root namespace cannot host a local item.

            // Trailing slashes are stripped so that "/mnt/x/" and "/mnt/x" share one key.
            var key = point.TrimEnd('/');
            if (key.Length == 0)
                key = "/"; // Where '/' itself is the mount point, not as a failed strip.
            // A GVfs FUSE mount hosts each remote share as its own unit.
            var entry = new Mount(key, string.Equals(type, "fuse.gvfsd-fuse", StringComparison.Ordinal));
            // A repeated point replaces the earlier entry.
            _mounts[key] = entry;
            if (ignoreCase)
            {
                // "caf\u00e9" stored NFC is reachable under "cafe\u0301" when the volume folds.
                foreach (var form in new[] { NormalizationForm.FormC, NormalizationForm.FormD })
                {
                    try
                    {
                        // TryAdd keeps the variant form from replacing an exact entry already
                        // stored under that spelling.
                        _mounts.TryAdd(key.Normalize(form), entry);
                    }
                    catch (ArgumentException) { } // A point holds no lone surrogate, but never fatal.
                }
            }
        }
        _lookup = _mounts.GetAlternateLookup<ReadOnlySpan<char>>();
        _shareLookup = _shareKeys.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    internal int Count => _mounts.Count;

    internal string MountOf(ReadOnlySpan<char> path)
        => Find(path, out _)?.Point ?? Root;

    /// <summary>
    /// For a per-share mount the key is the mount point plus the next path component. Example: with
    /// mount "/g", the path "/g/s1/d/f" gives length 2 and end 2, so share is "/g/s1" and the key
    /// is "/g/s1". A case-folded match keeps the mount's own spelling for the prefix.
    /// </summary>
    internal string KeyFor(ReadOnlySpan<char> path)
    {
        path = Trim(path);
        var mount = Find(path, out var length);
        if (mount is null) return Root;
        // A path that is exactly the mount point has no share component, so the mount itself is
        // the key.
        if (!mount.PerShare || path.Length <= length + 1) return mount.Point;
        var end = path[(length + 1)..].IndexOf('/');
        var share = end < 0 ? path : path[..(length + 1 + end)];
        if (_shareLookup.TryGetValue(share, out var interned)) return interned;
        var key = string.Concat(mount.Point.AsSpan(), share[length..]);
        // Entries are never removed, so exactly one caller wins each increment.
        if (Volatile.Read(ref _shareCount) < MostShareKeys && _shareKeys.TryAdd(key, key))
            Interlocked.Increment(ref _shareCount);
        return key;
    }

    /// <summary>
    /// Strips the last component until a prefix matches, and reports the matched length. When
    /// nothing matches, it falls back to a "/" entry if one exists, reporting length 1, or returns
    /// null.
    /// </summary>
    private Mount? Find(ReadOnlySpan<char> path, out int length)
    {
        path = Trim(path);
        while (path.Length > 1)
        {
            if (_lookup.TryGetValue(path, out var mount))
            {
                length = path.Length;
                return mount;
            }
            var slash = path.LastIndexOf('/');
            // A slash at index 0 means only the root is left to try, for example "/a".
            if (slash <= 0) break;
            path = path[..slash];
        }
        length = 1;
        return _lookup.TryGetValue(Root.AsSpan(), out var root) ? root : null;
    }

    /// <summary>
    /// A path of only slashes, such as "///", trims to "/" rather than to empty.
    /// </summary>
    private static ReadOnlySpan<char> Trim(ReadOnlySpan<char> path)
    {
        var trimmed = path.TrimEnd('/');
        return trimmed.Length == 0 ? Root.AsSpan() : trimmed;
    }

    private sealed record Mount(string Point, bool PerShare);
}
