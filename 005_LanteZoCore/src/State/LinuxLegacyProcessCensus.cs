/*
 * Answers whether another LanteZo process is running on Linux by combining /proc/locks with a walk
 * of /proc. LegacyLanteZoRunning first reads the lock table into the set of PIDs holding a lock on
 * the guard's endpoint device and inode. Collect then opens each numeric /proc directory as a
 * handle and reads stat, cmdline and exe relative to it into CensusProcess rows. Decide reports
 * true for any row that looks like LanteZo and has no lock holder among itself and its near
 * ancestors, and false when every such row is covered. The answer is null when the lock read or
 * the /proc enumeration failed.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.State;

/// <summary>The Linux legacy-running question over an opened, unmoved /proc/locks file.</summary>
public static partial class LinuxLegacyProcessCensus
{
    /// <summary>
    /// Flag bits OR'd into the openat call for the exe entry in ImageIsLanteZo, on top of the fixed
    /// flag every open here uses.
    /// </summary>
    private const int NonBlock = 0x800;
    private const int NoControllingTerminal = 256;
    /// <summary>
    /// Cap on bytes read from cmdline; anything past 64 KiB is dropped before the split into
    /// arguments.
    /// </summary>
    private const int MaxArgumentBytes = 64 * 1024;

    /// <summary>
    /// One /proc row: Owner is the uid of the process directory, Arguments holds at most 16 cmdline
    /// entries, and Image is true, false or null when the exe could not be inspected.
    /// </summary>
    internal sealed record CensusProcess(
        int Pid, int ParentPid, uint Owner, string Name, IReadOnlyList<string> Arguments, bool? Image);

    private static readonly HashSet<string> KnownProcessNames =
        new(StringComparer.OrdinalIgnoreCase) { "LanteZo", "lantezo-tui", "dotnet" };

    // A class-zero match is a real launchable entry: the prebuilt apphost, or the legacy
    // managed entry behind the external dotnet commands.
    private static readonly HashSet<string> EntryNames =
        new(StringComparer.OrdinalIgnoreCase) { "LanteZo", "lantezo-tui" };

    /// <summary>
    /// Matched by file name in arguments one to four, only when the first argument's file name
    /// starts with dotnet.
    /// </summary>
    private static readonly HashSet<string> ManagedEntries =
        new(StringComparer.OrdinalIgnoreCase) { "LanteZo.dll", "LanteZo.Terminal.dll" };

    [DllImport("libc", EntryPoint = "open", ExactSpelling = true)]
    internal static extern unsafe int open(byte* __path_native, int __flags_native);

    [DllImport("libc", EntryPoint = "openat", ExactSpelling = true)]
    internal static extern unsafe int openat(int __directory_native, byte* __path_native, int __flags_native, uint __mode_native);

    /// <summary>Whether another LanteZo is running, with the default process sources.</summary>
    public static bool? OtherLanteZoRunning() => OtherLanteZoRunning(null, null, null, null);

    private static SafeFileHandle OpenProcess(int pid)
    {
        // The directory descriptor opened here anchors the later entry reads, so stat, cmdline and
        // exe resolve against this one directory rather than a fresh path lookup.
        int descriptor = OpenNative($"/proc/{pid.ToString(CultureInfo.InvariantCulture)}", 0x80000 | LinuxOpenFlags.Current.Directory);
        if (descriptor < 0)
        {
            // The errno travels in the HResult through ProcessError, which lets Collect tell error
            // codes apart.
            throw ProcessError("directory", Marshal.GetLastPInvokeError());
        }

        return new SafeFileHandle(descriptor, true);
    }

    /// <summary>Read an open process entry through its open handle.</summary>
    private static string ReadProcessEntry(SafeFileHandle process, string leaf, int limit)
    {
        using var handle = OpenProcessEntry(process, leaf, 0);
        // Buffer size 1 keeps FileStream from reading ahead, so each Read goes straight to the
        // handle.
        using var stream = new FileStream(handle, FileAccess.Read, 1);
        // At most limit bytes are kept and a longer file is cut off, so callers pass one byte more
        // than they accept to detect oversize, as stat does with 4097.
        var bytes = new byte[limit];
        int count = 0;
        int read;
        // Loops because a /proc read can return fewer bytes than asked; it stops at end of file,
        // when Read returns 0, or when the buffer is full.
        while (count < bytes.Length
               && (read = stream.Read(bytes, count, bytes.Length - count)) > 0)
        {
            count += read;
        }

        return Encoding.UTF8.GetString(bytes, 0, count);
    }

    /// <summary>Open the process image and check it with the resolved image inspection.</summary>
    private static bool? ImageIsLanteZo(SafeFileHandle process, out string? unknownReason)
    {
        SafeFileHandle handle;
        try
        {
            // Errors opening exe, including a vanished process, end here as an unknown image
            // instead of reaching Collect's error handling.
            handle = OpenProcessEntry(process, "exe", NoControllingTerminal | NonBlock);
        }
        catch (IOException error)
        {
            unknownReason = error.Message;
            return null;
        }

        using (handle)
        {
            // A failed stat and a non-regular target both give an unknown answer rather than
            // false.
            if (UnixFiles.Stat(handle) is not { IsRegular: true })
            {
                unknownReason = "the process image is not a regular file";
                return null;
            }

            using var stream = new FileStream(handle, FileAccess.Read, 1);
            var image = LanteZoProcessImage.IsLanteZoAppHost(stream);
            unknownReason = image is null ? "incomplete image read" : null;
            return image;
        }
    }

    /// <summary>Open a process entry relative to its opened process directory.</summary>
    private static SafeFileHandle OpenProcessEntry(SafeFileHandle process, string leaf, int flags)
    {
        bool acquired = false;
        try
        {
            // AddRef keeps the directory descriptor from being closed by another thread while
            // openat uses its raw number; the finally releases it only when the count was actually
            // taken.
            process.DangerousAddRef(ref acquired);
            int descriptor = OpenAtNative((int)process.DangerousGetHandle(), leaf, 0x80000 | flags, 0);
            if (descriptor < 0)
            {
                throw ProcessError(leaf, Marshal.GetLastPInvokeError());
            }

            return new SafeFileHandle(descriptor, true);
        }
        finally
        {
            if (acquired)
            {
                process.DangerousRelease();
            }
        }
    }

    private static IOException ProcessError(string entry, int error)
    {
        string message = new Win32Exception(error).Message;
        string native = error.ToString(CultureInfo.InvariantCulture);
        // The HResult is 0x80070000 OR errno, so errno 2 becomes 0x80070002, the value Collect
        // filters on.
        return new IOException($"Cannot open the process {entry}: {message} (errno {native})", unchecked((int)0x80070000 | error));
    }

    internal static char? StateFromStat(string stat)
    {
        // LastIndexOf is used because the name inside the parentheses can itself contain ')'; the
        // fields after the final ')' begin with the state letter.
        int close = stat.LastIndexOf(')');
        // More than 4096 characters means the 4097-byte read filled its buffer, so the text may be
        // truncated and is treated as unknown.
        if (stat.Length > 4096 || close < 0)
        {
            return null;
        }

        var fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "42 (a) b) S 1" splits after the last ')' into ["S", "1"] and yields 'S'.
        return fields.Length > 0 && fields[0].Length == 1 ? fields[0][0] : null;
    }

    internal static bool? ExitedFromStatus(string status)
    {
        char? state = null;
        int? threads = null;
        // Only the State: and Threads: lines matter; a later duplicate line overwrites an earlier
        // one.
        foreach (string line in status.Split('\n'))
        {
            if (line.StartsWith("State:", StringComparison.Ordinal))
            {
                string value = line["State:".Length..].Trim();
                if (value.Length > 0)
                {
                    state = value[0];
                }
            }
            else if (line.StartsWith("Threads:", StringComparison.Ordinal)
                     && int.TryParse(line["Threads:".Length..].Trim(), NumberStyles.None,
                         CultureInfo.InvariantCulture, out int parsed))
            {
                threads = parsed;
            }
        }

        // Unknown unless both lines parsed; exited means state X or Z with at most one thread, so
        // a zombie with "Threads: 3" gives false.
        return state is null || threads is null
            ? null
            : state is 'X' or 'Z' && threads <= 1;
    }

    /// <summary>Whether the stat's flags carry PF_KTHREAD. Unknown when unreadable.</summary>
    internal static bool? KernelThreadFromStat(string stat)
    {
        int close = stat.LastIndexOf(')');
        if (stat.Length > 4096 || close < 0)
        {
            return null;
        }

        var fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Index 6 after the ')' is the flags field; too few fields or a non-numeric value leaves
        // the answer unknown.
        return fields.Length > 6
            && uint.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out uint flags)
                ? (flags & 0x200000) != 0
                : null;
    }

    /// <summary>
    /// Whether another LanteZo has a task lock or open file on the guarded endpoint.
    /// <para>
    /// Caller MUST hold the launch guard: its exclusive lock stops legacy lock acquisition for the
    /// exclusion window, and the lock being opened MUST have been the one taken from the guarded
    /// directory for the same identity as <paramref name="guard"/>.
    /// </para>
    /// </summary>
    public static bool? LegacyLanteZoRunning(
        MachineLaunchGuard guard, Action<int, string, string>? diagnostic = null)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("The Linux process census is Linux-only.");
        ArgumentNullException.ThrowIfNull(guard);
        try
        {
            // The guard supplies the device and inode of the endpoint whose lock holders count as
            // cooperating.
            var (device, inode) = guard.ActiveEndpoint;

            // /proc/locks is one-shot: the open MUST precede the process walk, so locks taken
            // after the open are not consulted (the exclusion window covers new acquisitions).
            var holders = LockHolders(File.ReadLines("/proc/locks"), device, inode);
            var processes = Collect(diagnostic);
            // A null process list means /proc could not be enumerated, which stays unknown instead
            // of becoming false.
            return processes is null
                ? null
                : Decide(processes, holders, UnixPermissions.CurrentUserId, diagnostic);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // PID 0 marks a census-wide failure in diagnostics, as opposed to a per-process row.
            diagnostic?.Invoke(0, "/proc", error.Message);
            return null;
        }
    }

    /// <summary>PIDs holding a lock on inode.</summary>
    internal static HashSet<int> LockHolders(IEnumerable<string> lines, ulong device, ulong inode)
    {
        // The device is packed with major in the high 32 bits and minor in the low 32, so
        // 0x0000000800000001 is 8:1.
        uint major = (uint)(device >> 32), minor = (uint)device;
        var holders = new HashSet<int>();
        foreach (string line in lines)
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Index 4 is the PID and index 5 the device:inode triple; lines whose second field is
            // "->" list blocked waiters with shifted fields and are skipped, as are non-positive
            // PIDs.
            if (fields.Length >= 6
                && fields[1] != "->"
                && int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid)
                && pid > 0)
            {
                var id = fields[5].Split(':');
                // Example: "1: POSIX ADVISORY WRITE 812 08:01:5678 0 EOF" adds 812 for device 8:1
                // and inode 5678; major and minor parse as hex, the inode as decimal.
                if (id.Length == 3
                    && uint.TryParse(id[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint lockMajor)
                    && uint.TryParse(id[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint lockMinor)
                    && ulong.TryParse(id[2], NumberStyles.None, CultureInfo.InvariantCulture, out ulong lockInode)
                    && lockMajor == major && lockMinor == minor && lockInode == inode)
                {
                    holders.Add(pid);
                }
            }
        }

        return holders;
    }

    internal static bool? Decide(
        IReadOnlyList<CensusProcess> processes, IReadOnlySet<int> holders, uint user,
        Action<int, string, string>? diagnostic = null)
    {
        // First PID wins for a reused PID; ancestors keep their own referents.
        var byPid = new Dictionary<int, CensusProcess>();
        foreach (var process in processes) byPid.TryAdd(process.Pid, process);

        // Any LanteZo that is not covered by a lock holder makes the answer true. Only when every
        // match cooperates is it false.
        foreach (var process in processes)
        {
            if (!IsLanteZo(process))
            {
                continue;
            }

            if (Cooperating(process, holders, byPid))
            {
                diagnostic?.Invoke(process.Pid, process.Name, "cooperating peer");
                continue;
            }

            diagnostic?.Invoke(process.Pid, process.Name, "match");
            // Returns on the first uncovered match, so rows after it are neither inspected nor
            // reported to the diagnostic.
            return true;
        }

        return false;
    }

    private static bool IsLanteZo(CensusProcess process)
    {
        // Names and arguments match first; an unreadable image leaves the match to the names.
        if (EntryNames.Contains(process.Name))
        {
            return true;
        }

        if (process.Arguments.Count > 0)
        {
            string founding = Path.GetFileName(process.Arguments[0]);
            if (EntryNames.Contains(founding))
            {
                return true;
            }

            // Example: "/usr/bin/dotnet exec /opt/LanteZo.dll" matches, because the dll sits at
            // argument two, inside the window of arguments one to four.
            if (founding.StartsWith("dotnet", StringComparison.OrdinalIgnoreCase)
                && process.Arguments.Skip(1).Take(4).Any(argument => ManagedEntries.Contains(Path.GetFileName(argument))))
            {
                return true;
            }
        }

        // Only a definite true image counts; false and unknown images leave the process unmatched.
        return process.Image == true;
    }

    private static bool Cooperating(
        CensusProcess process, IReadOnlySet<int> holders, IReadOnlyDictionary<int, CensusProcess> byPid)
    {
        var current = process;
        // Checks the process and at most four ancestors. With chain 300→200→100 and 100 holding
        // the lock, 300 is covered at depth 2; a holder five parents up is never reached.
        for (int depth = 0; depth < 5; depth++)
        {
            if (holders.Contains(current.Pid))
            {
                return true;
            }

            // A parent of 0 or 1, or a parent not in the census, ends the walk as uncovered.
            if (current.ParentPid <= 1 || !byPid.TryGetValue(current.ParentPid, out var parent))
            {
                return false;
            }

            current = parent;
        }

        return false;
    }

    /// <summary>The readable view of /proc, or null when the walk itself failed.</summary>
    private static List<CensusProcess>? Collect(Action<int, string, string>? diagnostic)
    {
        string[] directories;
        try
        {
            // The list is taken once up front; processes started later are not seen, and ones gone
            // by their turn fail to open and are skipped.
            directories = Directory.EnumerateDirectories("/proc").ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            diagnostic?.Invoke(0, "/proc", error.Message);
            return null;
        }

        var processes = new List<CensusProcess>();
        foreach (string directory in directories)
        {
            // Only numeric names are processes, and the census skips its own PID so it never
            // counts itself.
            if (int.TryParse(Path.GetFileName(directory), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int pid)
                && pid != Environment.ProcessId)
            {
                SafeFileHandle process;
                try
                {
                    process = OpenProcess(pid);
                }
                catch (IOException)
                {
                    continue;
                }

                using (process)
                {
                    // Read before the try so the error path below can still use the owner.
                    uint? owner = UnixFiles.Stat(process)?.Owner;
                    try
                    {
                        // Unreadable/malformed stat status → unknown; cmdline/exe are never gated.
                        string stat = ReadProcessEntry(process, "stat", 4096 + 1);
                        // A kernel thread or a zombie never turns the probe unknown.
                        if (KernelThreadFromStat(stat) == true)
                        {
                            continue;
                        }

                        if (StateFromStat(stat) is 'X' or 'Z')
                        {
                            continue;
                        }

                        // Kernel threads and zombies are skipped before this check even with an
                        // unknown owner; otherwise the throw routes the row to the unknown-row
                        // handling below.
                        if (owner is null)
                        {
                            throw new IOException("The process owner is unavailable.");
                        }

                        // A missing parent becomes 0, which Cooperating treats as the end of the
                        // ancestor chain.
                        int ppid = ParentFromStat(stat) ?? 0;
                        string name = NameFromStat(stat) ?? "?";
                        var arguments = ReadArguments(process);
                        bool? image = ImageIsLanteZo(process, out string? unknownReason);
                        processes.Add(new CensusProcess(pid, ppid, owner.Value, name, arguments, image));
                    }

                    // Only the definitive exits are silent.
                    catch (IOException error) when (error.HResult == unchecked((int)0x80070002)
                                                    || error.HResult == unchecked((int)0x80070003))
                    {
                        // ProcessError encodes errno 2 and 3 as these HResults; an IOException
                        // with any other HResult, such as one from a FileStream read, falls to the
                        // next catch.
                        continue;
                    }
                    catch (IOException error)
                    {
                        diagnostic?.Invoke(pid, "?", error.Message);
                        // Rows owned by another user are dropped after the diagnostic; rows owned
                        // by this user or with an unknown owner are kept as placeholders.
                        if (owner is not null && owner != UnixPermissions.CurrentUserId)
                        {
                            // Other users' rows have no readable /proc.
                            continue;
                        }

                        // The placeholder has name "?", no arguments and a null image, so
                        // IsLanteZo rejects it and it cannot change Decide's answer.
                        processes.Add(new CensusProcess(pid, 0, UnixPermissions.CurrentUserId, "?", Array.Empty<string>(), null));
                    }
                }
            }
        }

        return processes;
    }

    private static IReadOnlyList<string> ReadArguments(SafeFileHandle process)
        => ReadProcessEntry(process, "cmdline", MaxArgumentBytes)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Take(16)
            .ToArray();

    /// <summary>The executing name from the outermost parenthesis pair only.</summary>
    internal static string? NameFromStat(string stat)
    {
        // Takes the text between the first '(' and the last ')', so "7 (a (b)) S" gives "a (b)";
        // null when either is missing or they are out of order.
        int open = stat.IndexOf('(');
        int close = stat.LastIndexOf(')');
        return open < 0 || close <= open ? null : stat[(open + 1)..close];
    }

    internal static int? ParentFromStat(string stat)
    {
        // Has no length cap; field 1 after the last ')' is the parent PID, so "7 (x) S 3" gives 3.
        int close = stat.LastIndexOf(')');
        if (close < 0)
        {
            return null;
        }

        var fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields.Length > 1
            && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int parent)
                ? parent
                : null;
    }
}
