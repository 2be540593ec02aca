using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.Core.State;

/// <summary>
/// Looks for a running project fcat among the user's processes on macOS. Every pid is
/// enumerated with proc_listallpids and identified with proc_pidinfo flavour
/// PROC_PIDT_SHORTBSDINFO; the executable path comes from proc_pidpath and, for a dotnet
/// host, the arguments from KERN_PROCARGS2. An executable that could not be classified
/// is judged by its name.
/// </summary>
public static partial class MacLegacyProcessCensus
{
    /// <summary>
    /// The executable names of a project fcat. A dotnet host is judged separately: any
    /// process running dotnet with an argument ending in a managed entry is our program.
    /// </summary>
    private static readonly HashSet<string> EntryNames =
        new(StringComparer.OrdinalIgnoreCase) { "LanteZo", "lantezo-tui" };

    private static readonly string[] ManagedEntries = ["LanteZo.dll", "lantezo-tui.dll", "LanteZo.Terminal.dll"];

    /// <summary>proc_pidinfo's flavour returning the fixed-size BSD identity record
    /// (bsd/sys/proc_info.h).</summary>
    private const int PidShortBsdInfoFlavour = 13;

    /// <summary>Every pid on the system; called with a null buffer it returns the count.</summary>
    [LibraryImport("libproc", EntryPoint = "proc_listallpids", SetLastError = true)]
    private static unsafe partial int ListAllPids(int* buffer, int size);

    /// <summary>The pid's identity record; the returned byte count equals the record's
    /// size only when the whole record arrived.</summary>
    [LibraryImport("libproc", EntryPoint = "proc_pidinfo", SetLastError = true)]
    private static unsafe partial int PidInfo(int pid, int flavor, ulong argument, void* buffer, int size);

    /// <summary>The path of the executable behind the pid.</summary>
    [LibraryImport("libproc", EntryPoint = "proc_pidpath", SetLastError = true)]
    private static unsafe partial int PidPath(int pid, byte* buffer, uint size);

    /// <summary>The kernel's sysctl, used here to read a process's arguments.</summary>
    [LibraryImport("libc", EntryPoint = "sysctl", SetLastError = true)]
    private static unsafe partial int Sysctl(int* name, uint length, void* old, nuint* oldLength, void* @new, nuint newLength);

    /// <summary>
    /// Whether a legacy project fcat process runs other than <paramref name="guard"/>'s
    /// owner and its cooperating peers. Null when the processes could not be read.
    /// </summary>
    public static bool? LegacyLanteZoRunning(
        MacLaunchGuard? guard,
        Action<int, string, string>? diagnostic = null)
    {
        // The platform check runs before the guard check, so on another OS a null guard still
        // yields PlatformNotSupportedException.
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException(
                "The macOS process census is macOS-only.");
        }

        // A null guard throws here rather than producing the null "unknown" answer.
        ArgumentNullException.ThrowIfNull(guard);
        try
        {
            // A census that read nothing gives null, meaning unknown, rather than false.
            return Collect(diagnostic) is { } processes
                ? Decide(processes, pid => guard.HasPeerMarker(pid), diagnostic)
                : null;
        }
        // The answer is unknown; the caller decides.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Pid 0 marks a failure of the whole census, not of one process.
            diagnostic?.Invoke(0, "census", exception.Message);
            return null;
        }
    }

    /// <summary>
    /// The decision over a read census: true when any process other than our own that is
    /// a project fcat does not cooperate. Scanning every such process, not stopping at the
    /// first, lets the diagnostic name each one.
    /// </summary>
    internal static bool Decide(
        IReadOnlyList<CensusProcess> processes,
        Func<int, bool> hasMarker,
        Action<int, string, string>? diagnostic = null)
    {
        // TryAdd keeps the first sighting of a pid, so a duplicate pid never throws and never
        // replaces an earlier entry.
        var byPid = new Dictionary<int, CensusProcess>();
        foreach (var process in processes)
        {
            byPid.TryAdd(process.Pid, process);
        }

        var denied = false;
        foreach (var process in processes)
        {
            // Only this process's own pid is skipped here; its ancestors and children are judged
            // like any other process.
            if (process.Pid == Environment.ProcessId || !IsLanteZo(process))
            {
                continue;
            }

            if (Cooperating(process, hasMarker, byPid))
            {
                diagnostic?.Invoke(process.Pid, process.Name, "cooperating peer");
                continue;
            }

            diagnostic?.Invoke(process.Pid, process.Name, "match");
            // There is no break, so every matching process reaches the diagnostic before the
            // answer is returned.
            denied = true;
        }

        return denied;
    }

    /// <summary>
    /// A project fcat by identity: a known entry name, an executable classified as
    /// LanteZo's own, or a dotnet host whose arguments name a managed entry.
    /// </summary>
    private static bool IsLanteZo(CensusProcess process)
    {
        // && binds tighter than ||, so the three dotnet conditions form one alternative. Image is
        // null for another user's process or an unreadable executable, and then only the name or
        // arguments can match.
        return EntryNames.Contains(process.Name) || process.Image == true ||
               process.Name.Equals("dotnet", StringComparison.OrdinalIgnoreCase) &&
               process.Arguments is { } arguments &&
               arguments.Any(argument => ManagedEntries.Any(entry =>
                   argument.EndsWith(entry, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A process cooperates when it, or an ancestor up to five hops along its parent
    /// chain, carries the peer marker.
    /// </summary>
    private static bool Cooperating(
        CensusProcess process,
        Func<int, bool> hasMarker,
        IReadOnlyDictionary<int, CensusProcess> byPid)
    {
        var current = process;
        // This checks the process itself and at most four ancestors. At hops 0 it checks the
        // process, and at hops 4 it checks the great-great-grandparent; the parent reached after
        // that is never checked.
        for (var hops = 0; hops < 5; hops++)
        {
            if (hasMarker(current.Pid))
            {
                return true;
            }

            // The walk stops at launchd or the kernel (pid 1 or below), at a self-parented record,
            // and at a parent the census did not read.
            if (current.ParentPid <= 1 ||
                current.ParentPid == current.Pid ||
                !byPid.TryGetValue(current.ParentPid, out var parent))
            {
                return false;
            }

            // A parent that started after its child belongs to a later tenant of the same
            // pid, not to an ancestor.
            if (parent.Started > current.Started)
            {
                return false;
            }

            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Every readable process with its identity record, or null when no process was
    /// readable at all.
    /// </summary>
    private static unsafe List<CensusProcess>? Collect(Action<int, string, string>? diagnostic)
    {
        // This count is only a sizing hint, because processes can start before the second call.
        var count = ListAllPids(null, 0);
        if (count <= 0)
        {
            return null;
        }

        // The 256 spare slots absorb pids created between the two calls. The size is passed in
        // bytes: 500 pids give 756 slots, or 3024 bytes.
        var buffer = new int[count + 256];
        int filled;
        fixed (int* native = buffer)
        {
            filled = ListAllPids(native, buffer.Length * 4);
        }

        if (filled <= 0)
        {
            return null;
        }

        var currentUser = LanteZo.Core.FileSystem.UnixPermissions.CurrentUserId;
        var images = new Dictionary<string, bool?>(StringComparer.Ordinal);
        var processes = new List<CensusProcess>(filled);
        // The clamp keeps a reported count larger than the buffer from reading past its end.
        foreach (var pid in buffer.AsSpan(0, Math.Min(filled, buffer.Length)))
        {
            // Pid 0 and negative entries are never judged.
            if (pid <= 0)
            {
                continue;
            }

            // The pid comparison below also rejects a record that describes a different process
            // than the one asked for.
            ShortInfo info;
            // A record whose byte count differs is not our flavour's and must never be read.
            if (PidInfo(pid, PidShortBsdInfoFlavour, 0, &info, sizeof(ShortInfo)) != sizeof(ShortInfo) ||
                (long)info.Pid != pid)
            {
                continue; // exited or not readable; not a process to judge
            }

            var started = StartTime(pid);
            var path = ImagePath(pid);
            // The path's basename first; the short name only when no path arrived.
            var shortName = path is { } imagePath ? Path.GetFileName(imagePath) : ShortName(info);
            // Ownership comes from the identity record's user id, not from the executable's file
            // owner.
            var own = info.UserId == currentUser;

            // The executable's content is classified once per distinct path, and only for
            // the user's own processes.
            bool? knownImage = null;
            IReadOnlyList<string>? arguments = null;
            if (own && path is not null)
            {
                // Null results are cached too, so an unreadable path is opened once and reported
                // once per census.
                if (!images.TryGetValue(path, out knownImage))
                {
                    knownImage = ClassifyImage(path, out var imageProblem);
                    images[path] = knownImage;
                    if (knownImage is null)
                    {
                        diagnostic?.Invoke(pid, shortName, "image: " + imageProblem + ", judged by name");
                    }
                }

                // Only a dotnet host's arguments name the program it runs.
                if (shortName.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    arguments = Arguments(pid);
                }
            }

            // The kernel's unsigned parent pid is stored as int.
            processes.Add(new CensusProcess(pid, (int)info.ParentPid, started, shortName, own, knownImage, arguments));
        }

        return processes;
    }

    /// <summary>
    /// Whether the executable behind a path is LanteZo's own app host, or null when it
    /// could not be read.
    /// </summary>
    private static bool? ClassifyImage(string path, out string? problem)
    {
        problem = null;
        try
        {
            // Sharing ReadWrite and Delete lets an executable that is running or being replaced
            // still be opened. A buffer size of 1 turns off FileStream's own buffering.
            using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                1, FileOptions.SequentialScan);
            return LanteZoProcessImage.IsLanteZoAppHost(handle);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            problem = exception.Message;
            return null;
        }
    }

    /// <summary>The path behind a pid via proc_pidpath, or null when unreadable.</summary>
    private static unsafe string? ImagePath(int pid)
    {
        // 4096 bytes is proc_pidpath's maximum path size. The returned length excludes the
        // terminating NUL.
        Span<byte> buffer = stackalloc byte[4096];
        int length;
        fixed (byte* first = buffer)
        {
            length = PidPath(pid, first, (uint)buffer.Length);
            if (length <= 0)
            {
                return null;
            }
        }

        return Encoding.UTF8.GetString(buffer[..length]);
    }

    /// <summary>XNU's struct proc_bsdshortinfo (bsd/sys/proc_info.h): a 64-byte record of
    /// fields at fixed offsets. The command field is its 16-byte array, MAXCOMLEN = 16.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct ShortInfo
    {
        /// <summary>
        /// Fields between and after these offsets are never read, but the explicit 64-byte size
        /// must still match what the kernel writes.
        /// </summary>
        [FieldOffset(0)] public uint Pid;
        [FieldOffset(4)] public uint ParentPid;
        [FieldOffset(16)] public FixedBuffer16 Command;
        [FieldOffset(36)] public uint UserId;

        /// <summary>The command's fixed 16-byte array.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [System.Runtime.CompilerServices.UnsafeValueType]
        public struct FixedBuffer16
        {
            /// <summary>
            /// Only the first byte is declared. The struct's Size of 16 reserves the whole array,
            /// which ShortName reads through a pointer.
            /// </summary>
            public byte FixedElementField;
        }
    }

    /// <summary>
    /// The kernel's short name is not NUL-terminated when it fills all 16 bytes, so the scan also
    /// stops at 16.
    /// </summary>
    private static unsafe string ShortName(ShortInfo info)
    {
        var text = (byte*)&info.Command.FixedElementField;
        var length = 0;
        while (length < 16 && text[length] != 0)
        {
            length++;
        }

        return Encoding.UTF8.GetString(text, length);
    }

    /// <summary>The first arguments of a process via KERN_PROCARGS2, or null when they could
    /// not be read. The buffer is argc, the executable path, then the arguments, all
    /// NUL-terminated; the words are read by scanning.</summary>
    private static unsafe IReadOnlyList<string>? Arguments(int pid)
    {
        var name = stackalloc int[3]; // CTL_KERN, KERN_PROCARGS2, pid
        name[0] = 1; // CTL_KERN
        name[1] = 49; // KERN_PROCARGS2
        name[2] = pid;

        const int ArgumentMaximum = 65_536; // KERN_ARGMAX
        var buffer = new byte[ArgumentMaximum];
        nuint size = ArgumentMaximum;
        int error;
        fixed (byte* first = buffer)
        {
            error = Sysctl(name, 3, first, &size, null, 0);
        }

        // Fewer than 8 bytes cannot hold argc plus any path, so such a buffer is treated as
        // unreadable.
        if (unchecked(error != 0 || size < 8))
        {
            return null;
        }

        // BitConverter reads in host byte order, which is the order the kernel wrote argc in.
        var argc = BitConverter.ToInt32(buffer, 0);
        // The executable path follows argc, then alignment NULs, then argv[0].
        var offset = sizeof(int);
        while (offset < (int)size && buffer[offset] != 0) offset++; // skip the exec path
        while (offset < (int)size && buffer[offset] == 0) offset++; // skip the alignment

        var list = new List<string>();
        // argc counts argv[0], and at most 8 words are read. For "dotnet exec LanteZo.dll", argc
        // is 3 and all three words are kept.
        while (list.Count < Math.Min(argc, 8) && offset < (int)size)
        {
            // A word without its terminating NUL ends the list, keeping the words already read.
            var end = Array.IndexOf(buffer, (byte)0, offset, (int)size - offset);
            if (end < 0)
            {
                break;
            }

            list.Add(Encoding.UTF8.GetString(buffer, offset, end - offset));
            offset = end + 1;
        }

        return list;
    }

    /// <summary>One process as the census saw it.</summary>
    /// <param name="Pid">The sighted pid.</param>
    /// <param name="ParentPid">Its parent pid; 1 is launchd's, i.e. orphaned.</param>
    /// <param name="Started">Start time; orders a parent against the process's own start
    /// so pid reuse never makes one its own ancestor.</param>
    /// <param name="Name">The executable's file name, or the kernel's short name.</param>
    /// <param name="Own">Whether the process belongs to the current user.</param>
    /// <param name="Image">Whether the executable is LanteZo's own; null when unknown.</param>
    /// <param name="Arguments">A dotnet host's first arguments, when read.</param>
    internal sealed record CensusProcess(
        int Pid,
        int ParentPid,
        long Started,
        string Name,
        bool Own,
        bool? Image,
        IReadOnlyList<string>? Arguments);
}
