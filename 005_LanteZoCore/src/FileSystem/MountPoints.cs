/*
 * Finds which mount point holds a path, and builds a per-mount key for grouping items. Mount lists
 * come from /proc/self/mountinfo, or on macOS from getfsstat, and feed one shared MountTable.
 * MountTable caches a MountSnapshot and refreshes it in the background. Paths are normalized
 * before each lookup. LongestPrefix runs the same lookup against a caller-supplied list of mount
 * points instead.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.Core.FileSystem;

public static partial class MountPoints
{
    /// <summary>
    /// Size of one statfs record in the getfsstat buffer, and the offset and length of its
    /// mount-on-name field, as ReadMac indexes them.
    /// </summary>
    private const int StatFsSize = 2168;
    private const int MountOnName = 88;
    private const int MountNameBytes = 1024;
    private const int MntNoWait = 2;

    [LibraryImport("libc", EntryPoint = "getfsstat")]
    private static unsafe partial int GetFsStat(byte* buffer, int size, int mode);

    [LibraryImport("libc", EntryPoint = "getfsstat$INODE64")]
    private static unsafe partial int GetFsStat64(byte* buffer, int size, int mode);

    /// <summary>
    /// Windows gets null. Elsewhere a path under no known mount resolves to "/".
    /// </summary>
    public static string? Containing(string path)
        => OperatingSystem.IsWindows() ? null : Shared.MountOf(path);

    internal static string KeyOf(string path) => Shared.KeyFor(path);

    /// <summary>
    /// Builds a one-off, case-sensitive snapshot, so the deepest listed point containing the
    /// normalized path wins, or "/" if none does.
    /// </summary>
    internal static string? LongestPrefix(IEnumerable<string> mountPoints, string path)
        => new MountSnapshot(mountPoints.Select(point => new MountEntry(point)), false)
            .MountOf(MountTable.Normalize(path).AsSpan());

    /// <summary>
    /// Field index 4 is the mount point. Lines with too few fields or a non-absolute point are
    /// skipped, including the empty text after a final newline. The field after the "-" separator,
    /// searched from index 6, is the filesystem type. Example: "36 35 98:0 /x /mnt/a\040b rw - ext4
    /// /dev/sda1 rw" gives point "/mnt/a b" and type "ext4".
    /// </summary>
    internal static List<MountEntry> ParseMountInfo(string text)
    {
        var result = new List<MountEntry>();
        foreach (var line in text.Split('\n'))
        {
            var fields = line.Split(' ');
            if (fields.Length <= 4 || !fields[4].StartsWith('/')) continue;
            // mountinfo field 5 entries are octal-escaped
            var separator = Array.IndexOf(fields, "-", 6);
            var type = separator > 0 && separator + 1 < fields.Length ? DecodeOctal(fields[separator + 1]) : null;
            result.Add(new MountEntry(DecodeOctal(fields[4]), type));
        }
        return result;
    }

    /// <summary>
    /// Each backslash followed by three octal digits becomes one byte. Consecutive bytes are
    /// buffered and decoded together as UTF-8, so a character escaped as several triplets comes out
    /// whole. Example: "\303\251" gives bytes 195 and 169, which decode to "é".
    /// </summary>
    private static string DecodeOctal(string value)
    {
        if (!value.Contains('\\')) return value;
        var decoded = new StringBuilder(value.Length);
        var bytes = new List<byte>();
        void Flush()
        {
            if (bytes.Count == 0) return;
            decoded.Append(Encoding.UTF8.GetString([.. bytes]));
            bytes.Clear();
        }
        for (var i = 0; i < value.Length; i++)
        {
            // A backslash without three octal digits after it is kept as a literal character.
            if (value[i] == '\\' && i + 3 < value.Length && IsOctal(value, i + 1) && IsOctal(value, i + 2)
                && IsOctal(value, i + 3))
            {
                bytes.Add((byte)((value[i + 1] - '0') * 64 + (value[i + 2] - '0') * 8 + (value[i + 3] - '0')));
                i += 3;
            }
            else
            {
                Flush();
                decoded.Append(value[i]);
            }
        }
        Flush();
        return decoded.ToString();
    }

    private static bool IsOctal(string value, int index)
        => index < value.Length && value[index] is >= '0' and <= '7';

    /// <summary>
    /// An empty list or a read failure gives null, which MountTable treats as "keep what we had".
    /// </summary>
    private static IReadOnlyList<MountEntry>? ReadCurrent()
    {
        try
        {
            var parsed = OperatingSystem.IsMacOS()
                ? ReadMac()
                : ParseMountInfo(File.ReadAllText("/proc/self/mountinfo"));
            return parsed is { Count: > 0 } ? parsed : null;
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static unsafe List<MountEntry>? ReadMac()
    {
        // Arm64 calls the plain getfsstat symbol. Other architectures call the $INODE64 variant.
        var sixtyFour = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        // Called with a null buffer, getfsstat only reports how many mounts exist.
        var count = sixtyFour ? GetFsStat(null, 0, MntNoWait) : GetFsStat64(null, 0, MntNoWait);
        if (count <= 0) return null;
        count += 4; // Slack against a mount appearing between the two calls.
        var buffer = new byte[count * StatFsSize];
        fixed (byte* pointer = buffer)
        {
            var filled = sixtyFour
                ? GetFsStat(pointer, buffer.Length, MntNoWait)
                : GetFsStat64(pointer, buffer.Length, MntNoWait);
            if (filled <= 0) return null;
            // Clamped to the allocated count, so a larger return value can never index past the
            // buffer.
            var mounts = new List<MountEntry>(Math.Min(filled, count));
            for (var i = 0; i < Math.Min(filled, count); i++)
            {
                var name = (byte*)(pointer + i * StatFsSize + MountOnName);
                var bytes = new ReadOnlySpan<byte>(name, MountNameBytes);
                // The name is NUL-terminated within its fixed field. If no NUL is present, the
                // whole field is decoded.
                var length = bytes.IndexOf((byte)0);
                mounts.Add(new MountEntry(Encoding.UTF8.GetString(length < 0 ? bytes : bytes[..length])));
            }
            return mounts;
        }
    }

    /// <summary>
    /// Matching is case-insensitive on macOS. The first lookup triggers the first read.
    /// </summary>
    private static readonly MountTable Shared = new(ReadCurrent, OperatingSystem.IsMacOS());
}

internal readonly record struct MountEntry(string Point, string? Type = null);

internal sealed class MountTable
{
    /// <summary>
    /// Minimum age in clock milliseconds before a lookup schedules a background reread.
    /// </summary>
    internal const long RefreshMilliseconds = 2000;

    private readonly Func<IReadOnlyList<MountEntry>?> _read;
    private readonly bool _ignoreCase;
    private readonly Func<long> _clock;
    private readonly Action<Action> _schedule;
    private readonly object _gate = new();
    private MountSnapshot? _snapshot;
    /// <summary>
    /// Clock value at the last reread, whether or not it succeeded.
    /// </summary>
    private long _readAt;
    /// <summary>
    /// Set to 1 while a background reread is queued or running, so at most one is pending.
    /// </summary>
    private int _rereading;

    internal MountTable(Func<IReadOnlyList<MountEntry>?> read, bool ignoreCase,
        Func<long>? clock = null, Action<Action>? schedule = null)
    {
        _read = read;
        _ignoreCase = ignoreCase;
        _clock = clock ?? (() => Environment.TickCount64);
        // By default the reread runs on the thread pool without flowing the execution context.
        _schedule = schedule ?? (work => ThreadPool.UnsafeQueueUserWorkItem(static action => action(), work, false));
    }

    internal string KeyFor(string path)
        => Snapshot().KeyFor(Normalize(path).AsSpan());

    internal string? MountOf(string path)
        => Snapshot().MountOf(Normalize(path).AsSpan());

    /// <summary>
    /// The first call reads synchronously under _gate, with a double check so only one thread
    /// reads. Later calls return the current snapshot at once. When the snapshot is stale, the
    /// caller that wins the compare-exchange queues a reread, and its result serves later calls.
    /// Example: a read at tick 10000 means a call at 11999 schedules nothing, while a call at 12000
    /// queues one.
    /// </summary>
    internal MountSnapshot Snapshot()
    {
        var snapshot = Volatile.Read(in _snapshot);
        if (snapshot == null)
        {
            lock (_gate)
            {
                if (_snapshot == null)
                {
                    Reread();
                }
                return _snapshot!;
            }
        }
        if (_clock() - Volatile.Read(in _readAt) >= RefreshMilliseconds
            && Interlocked.CompareExchange(ref _rereading, 1, 0) == 0)
        {
            try
            {
                _schedule(() =>
                {
                    try { lock (_gate) Reread(); }
                    finally { Volatile.Write(ref _rereading, 0); }
                });
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // If scheduling throws, the flag is cleared so a later lookup can try again.
                Volatile.Write(ref _rereading, 0);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// A failed or empty read keeps the previous snapshot. _readAt still advances, so failures are
    /// retried at most once per refresh period.
    /// </summary>
    private void Reread()
    {
        IReadOnlyList<MountEntry>? current;
        try
        {
            current = _read();
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException
                      or DllNotFoundException or EntryPointNotFoundException)
        {
            current = null;
        }
        if (current != null)
        {
            Volatile.Write(ref _snapshot, new MountSnapshot(current, _ignoreCase));
        }
        else if (_snapshot == null)
        {
            Volatile.Write(ref _snapshot, MountSnapshot.Empty); // A missing/refused table means all items share "/".
        }
        Volatile.Write(ref _readAt, _clock());
    }

    /// <summary>
    /// An empty or relative path maps to "/". Otherwise ".", "..", and repeated slashes are
    /// collapsed, and ".." at the root is dropped. Example: "/a//b/./c/../d" becomes "/a/b/d", and
    /// "/../x" becomes "/x". A single trailing slash such as "/a/" takes the fast path unchanged.
    /// </summary>
    internal static string Normalize(string path)
    {
        if (path.Length == 0 || path[0] != '/')
        {
            return "/";
        }
        var source = path.AsSpan();
        if (!source.Contains("//".AsSpan(), StringComparison.Ordinal)
            && !source.Contains("/./".AsSpan(), StringComparison.Ordinal)
            && !source.Contains("/../".AsSpan(), StringComparison.Ordinal)
            && !source.EndsWith("/.".AsSpan(), StringComparison.Ordinal)
            && !source.EndsWith("/..".AsSpan(), StringComparison.Ordinal))
        {
            // Keep the common untouched path allocation-stable across repeated lookups.
            return path;
        }
        var segments = new List<string>();
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }
            if (segment == "..")
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
            }
            else
            {
                segments.Add(segment);
            }
        }
        return "/" + string.Join('/', segments);
    }
}
