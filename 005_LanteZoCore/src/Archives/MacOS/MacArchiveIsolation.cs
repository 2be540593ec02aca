/*
 * Checks, inside a macOS archive worker process, that the operating system has confined it before
 * any work runs. Parse turns a fixed command-line layout into a Startup record. RunWorker then
 * checks the parent process id, the loader environment, resource limits, the bootstrap port, open
 * descriptors and denied file and network access, in that order. After those checks it arms a
 * thread that ends the process when the parent exits, then hands the Startup to the caller's
 * action. The native declarations and structs at the end mirror the macOS libc and kernel layouts
 * these checks read.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.MacOS;

internal static partial class MacArchiveIsolation
{
    internal const string LauncherArgument = "--archive-mac-launch";
    internal const string WorkerArgument = "--archive-mac-worker";
    internal const string LauncherFileName = "LanteZoArchiveWorker";
    internal const string ContainerIdentifier = "io.github.dravetra.lantezo.archive-worker";
    /// <summary>
    /// Upper bound on request arguments. With the worker flag, three fixed facts and two
    /// cancellation arguments, argument counts run from 7 (one request argument) to 22 (sixteen).
    /// </summary>
    internal const int MaximumRequest = 16;

    /// <summary>
    /// Holds the validated startup facts: the nonce, the expected parent pid, the CPU limit in
    /// seconds, the request arguments and the cancellation descriptor.
    /// </summary>
    internal readonly record struct Startup(
        Guid Nonce,
        int Parent,
        int CpuSeconds,
        string[] Request,
        int CancellationDescriptor);

    internal static Startup Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Screens the shape before any value is parsed. Every argument must be non-null, at most
        // 4096 characters and free of NUL characters.
        if (args.Length < 7 ||
            args.Length > 4 + MaximumRequest + 2 ||
            args[0] != WorkerArgument ||
            args.Any(argument => argument is null ||
                argument.Length > 4096 ||
                argument.IndexOf('\0') >= 0))
        {
            throw new ArgumentException("Invalid macOS archive startup facts.");
        }

        // Each value must round-trip to exactly the same text. This rejects uppercase GUIDs,
        // leading zeros such as "0123", and signs, since NumberStyles.None accepts digits only.
        // Parent ids 0 and 1 are refused, and the CPU limit must lie in 1..7200 seconds.
        if (!Guid.TryParseExact(args[1], "D", out var nonce) ||
            nonce == Guid.Empty ||
            args[1] != nonce.ToString("D") ||
            !int.TryParse(args[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var parent) ||
            parent <= 1 ||
            args[2] != parent.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
            !int.TryParse(args[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var cpu) ||
            cpu is < 1 or > 7_200 ||
            args[3] != cpu.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            throw new ArgumentException("Invalid macOS archive startup facts.");
        }

        // The cancellation descriptor comes from the last two arguments. Everything between index
        // 4 and those two becomes the request, so the request is never empty.
        var cancellation = ArchiveWorkerCancellation.Parse(
            args[^2],
            args[^1]);
        if (cancellation > 1_023)
            throw new ArgumentException(
                "Invalid macOS archive cancellation descriptor.");
        return new Startup(
            nonce,
            parent,
            cpu,
            args[4..^2],
            (int)cancellation);
    }

    /// <summary>
    /// The order matters. The parent is checked before any probe, and the descriptor inventory runs
    /// before WatchParent opens its kqueue, so that descriptor is never judged as inherited. The
    /// action runs only after every check has returned.
    /// </summary>
    internal static int RunWorker(
        string[] args,
        Func<Startup, int> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException();
        var startup = Parse(args);
        if (GetParentPid() != startup.Parent)
            throw Unavailable(
                "The archive worker's parent does not match its startup facts.");
        VerifyEnvironment();
        VerifyLimits(startup.CpuSeconds);
        VerifyBootstrap();
        VerifyDescriptors(startup.CancellationDescriptor);
        VerifyDenials();
        WatchParent(startup.Parent);
        return action(startup);
    }

    internal static ArchiveWriteException Unavailable(string message) =>
        new(ArchiveWriteReason.WorkerUnavailable, message);

    /// <summary>
    /// Requires the App Sandbox container id that macOS places in the environment to equal
    /// ContainerIdentifier. Also refuses any variable whose name starts with a dynamic-loader or
    /// .NET runtime hook prefix; the prefix match is ordinal and case-sensitive.
    /// </summary>
    private static void VerifyEnvironment()
    {
        if (Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID") !=
            ContainerIdentifier)
        {
            throw Unavailable(
                "The archive worker is not inside its App Sandbox container.");
        }

        foreach (string key in Environment.GetEnvironmentVariables().Keys)
        {
            if (key.StartsWith("DYLD_", StringComparison.Ordinal) ||
                key.StartsWith("CORECLR_", StringComparison.Ordinal) ||
                key.StartsWith("COMPlus_", StringComparison.Ordinal) ||
                key.StartsWith("DOTNET_STARTUP_", StringComparison.Ordinal) ||
                key.StartsWith("DOTNET_ADDITIONAL_", StringComparison.Ordinal) ||
                key.StartsWith("DOTNET_SHARED_STORE", StringComparison.Ordinal))
            {
                throw Unavailable(
                    "The archive runtime inherited an unsupported loader environment.");
            }
        }
    }

    /// <summary>
    /// Each limit is read with getrlimit, and both the soft and the hard value are compared. An
    /// unlimited CPU value can never equal cpuSeconds, because Parse keeps that in 1..7200. Process
    /// count, core size and file size must all be zero. A failing getrlimit call counts as a
    /// violation.
    /// </summary>
    private static unsafe void VerifyLimits(int cpuSeconds)
    {
        RLimit cpu = default, processLimit = default, core = default, size = default;
        if (GetRlimit(RLIMIT_CPU, &cpu) != 0 ||
            (long)cpu.Current != cpuSeconds ||
            (long)cpu.Maximum != cpuSeconds)
        {
            throw Unavailable(
                "The archive worker has no exact finite CPU limit.");
        }
        if (GetRlimit(RLIMIT_NPROC, &processLimit) != 0 ||
            processLimit.Current != 0 ||
            processLimit.Maximum != 0)
        {
            throw Unavailable("The archive worker could still start processes.");
        }
        if (GetRlimit(RLIMIT_CORE, &core) != 0 ||
            core.Current != 0 ||
            core.Maximum != 0)
        {
            throw Unavailable(
                "The archive worker could still write a core file.");
        }
        if (GetRlimit(RLIMIT_FSIZE, &size) != 0 ||
            size.Current != 0 ||
            size.Maximum != 0)
        {
            throw Unavailable(
                "The archive worker could still write files in its container.");
        }
    }

    /// <summary>
    /// Passes only when task_get_special_port succeeds and reports no bootstrap port for this task.
    /// A nonzero return also fails.
    /// </summary>
    private static void VerifyBootstrap()
    {
        if (TaskGetSpecialPort(TaskSelfTrap(), TASK_BOOTSTRAP_PORT,
                out var bootstrap) != 0 ||
            bootstrap != MACH_PORT_NULL)
        {
            throw Unavailable(
                "The archive worker could still reach system services.");
        }
    }

    /// <summary>
    /// Descriptors 0, 1 and 2 and the cancellation descriptor must each appear in the inventory and
    /// be FIFOs. The cancellation descriptor must also be open read-only.
    /// </summary>
    private static void VerifyDescriptors(int cancellation)
    {
        var open = OpenDescriptors();
        foreach (int fd in new[] { 0, 1, 2, cancellation })
        {
            if (!open.Contains(fd) || !IsPipe(fd))
            {
                throw Unavailable(
                    "The archive worker's streams must be its parent's pipes.");
            }
        }

        int cancellationFlags = Fcntl(cancellation, F_GETFL, 0);
        if (cancellationFlags < 0 || (cancellationFlags & O_ACCMODE) != O_RDONLY)
        {
            throw Unavailable(
                "The archive cancellation descriptor must be read-only.");
        }

        // Every other descriptor must carry FD_CLOEXEC, or the worker stops. EBADF means the
        // descriptor closed after the inventory was taken, so it is skipped; any other fcntl error
        // stops the worker.
        foreach (int fd in open)
        {
            if (fd <= 2 || fd == cancellation)
                continue;
            int flags = Fcntl(fd, F_GETFD, 0);
            if (flags < 0)
            {
                if (Marshal.GetLastPInvokeError() != EBADF)
                    throw Unavailable(
                        "The archive descriptor flags are unavailable.");
                continue;
            }
            if ((flags & FD_CLOEXEC) == 0)
            {
                throw Unavailable(
                    "The archive runtime inherited an unapproved descriptor.");
            }
        }
    }

    /// <summary>
    /// Numeric values from the macOS headers for the native calls below; they must match the
    /// platform ABI.
    /// </summary>
    private const int PROC_PIDLISTFDS = 1;
    private const int RLIMIT_CPU = 0;
    private const int RLIMIT_FSIZE = 1;
    private const int RLIMIT_CORE = 4;
    private const int RLIMIT_NPROC = 7;
    private const int TASK_BOOTSTRAP_PORT = 4;
    private const uint MACH_PORT_NULL = 0;
    private const int F_GETFD = 1;
    private const int F_GETFL = 3;
    private const int O_ACCMODE = 3;
    private const int O_RDONLY = 0;
    private const int FD_CLOEXEC = 1;
    private const int EINTR = 4;
    private const int EBADF = 9;
    private const int S_IFMT = 0xF000;
    private const int S_IFIFO = 0x1000;
    private const short EVFILT_PROC = -5;
    private const ushort EV_ADD = 0x1;
    private const ushort EV_ONESHOT = 0x10;
    private const uint NOTE_EXIT = 0x80000000;

    [LibraryImport("libc", EntryPoint = "getppid")]
    internal static partial int GetParentPid();

    [LibraryImport("libc", EntryPoint = "task_self_trap")]
    internal static partial uint TaskSelfTrap();

    /// <summary>
    /// Lists this process's descriptors through proc_pidinfo into a fixed stack buffer of 1024
    /// entries. A result filling the whole buffer may have been truncated, so it is rejected along
    /// with zero and errors; at most 1023 descriptors are accepted. For example, 40 returned bytes
    /// with 8-byte entries yields 5 descriptors.
    /// </summary>
    internal static unsafe int[] OpenDescriptors()
    {
        const int maximumDescriptors = 1024;
        var infos = stackalloc ProcFdInfo[maximumDescriptors];
        int bytes = ProcPidInfo(
            Environment.ProcessId,
            PROC_PIDLISTFDS,
            0,
            infos,
            maximumDescriptors * sizeof(ProcFdInfo));
        if (bytes <= 0 || bytes >= maximumDescriptors * sizeof(ProcFdInfo))
            throw Unavailable(
                "The archive descriptor inventory is unavailable.");
        var descriptors = new int[bytes / sizeof(ProcFdInfo)];
        for (int index = 0; index < descriptors.Length; index++)
            descriptors[index] = infos[index].Descriptor;
        return descriptors;
    }

    /// <summary>
    /// arm64 uses plain fstat and x64 the $INODE64 variant; both fill the 64-bit-inode stat layout,
    /// whose 16-bit st_mode sits at byte 4. The 256-byte buffer leaves room for that structure. The
    /// file-type bits must equal S_IFIFO.
    /// </summary>
    internal static unsafe bool IsPipe(int fd)
    {
        byte* status = stackalloc byte[256];
        int result = RuntimeInformation.ProcessArchitecture ==
            Architecture.Arm64
            ? Fstat(fd, status)
            : FstatInode64(fd, status);
        return result == 0 && (*(ushort*)(status + 4) & S_IFMT) == S_IFIFO;
    }

    /// <summary>
    /// HOME must be absolute and end with the container's Data suffix, with at least two characters
    /// before it. Stripping the suffix gives the user's real home: "/Users/u" + suffix yields
    /// "/Users/u".
    /// </summary>
    private static void VerifyDenials()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        const string suffix =
            "/Library/Containers/io.github.dravetra.lantezo.archive-worker/Data";
        if (home is null || home.Length <= suffix.Length + 1 ||
            !home.EndsWith(suffix, StringComparison.Ordinal) || home[0] != '/')
        {
            throw Unavailable(
                "The archive worker's container folder is not where the sandbox puts it.");
        }
        var actualHome = home[..^suffix.Length];
        // Reading the real home passes only on UnauthorizedAccessException. Any successful
        // enumeration, even of an empty folder, fails, and other exceptions propagate.
        try
        {
            using var _ = Directory.EnumerateFileSystemEntries(actualHome)
                .GetEnumerator();
            _.MoveNext();
            throw Unavailable(
                "The archive worker can read its user's home folder.");
        }
        catch (UnauthorizedAccessException) { }

        // Binding a loopback TCP socket to port 0 must be refused with AccessDenied, which may
        // already come from creating the socket. Any other socket error means the denial could not
        // be confirmed.
        try
        {
            using var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp);
            socket.Bind(new System.Net.IPEndPoint(
                System.Net.IPAddress.Loopback, 0));
            throw Unavailable(
                "The archive worker can open network sockets.");
        }
        catch (System.Net.Sockets.SocketException exception)
            when (exception.SocketErrorCode ==
                System.Net.Sockets.SocketError.AccessDenied)
        {
        }
        catch (System.Net.Sockets.SocketException)
        {
            throw Unavailable(
                "The archive worker's network denial could not be established.");
        }

        // Connecting to loopback port 1 must be refused with AccessDenied. A different error, such
        // as connection refused, shows the sandbox let the attempt reach the network stack, so it
        // also fails.
        try
        {
            using var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp);
            socket.Connect(new System.Net.IPEndPoint(
                System.Net.IPAddress.Loopback, 1));
            throw Unavailable(
                "The archive worker can connect to the network.");
        }
        catch (System.Net.Sockets.SocketException exception)
            when (exception.SocketErrorCode ==
                System.Net.Sockets.SocketError.AccessDenied)
        {
        }
        catch (System.Net.Sockets.SocketException)
        {
            throw Unavailable(
                "The archive worker can connect to the network.");
        }

        // Each standard user folder must be unreadable or absent; either exception passes, and any
        // other exception propagates.
        foreach (string name in new[]
        {
            "Downloads",
            "Pictures",
            "Music",
            "Movies",
            "Desktop",
            "Documents"
        })
        {
            try
            {
                using var _ = Directory.EnumerateFileSystemEntries(
                    Path.Combine(actualHome, name)).GetEnumerator();
                _.MoveNext();
                throw Unavailable(
                    "The archive worker can read its user's " + name + " folder.");
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Registers a one-shot exit watch on the parent pid. Rechecking getppid afterwards covers a
    /// parent that exited between RunWorker's check and registration, since the watch would then
    /// follow the wrong process. Both paths end through _exit with status 70, which skips managed
    /// shutdown and exit handlers.
    /// </summary>
    private static unsafe void WatchParent(int parent)
    {
        int queue = Kqueue();
        if (queue < 0)
            throw Unavailable("The archive worker could not watch its parent.");
        var change = new KEvent
        {
            Ident = (nuint)parent,
            Filter = EVFILT_PROC,
            Flags = EV_ADD | EV_ONESHOT,
            FilterFlags = NOTE_EXIT
        };
        if (Kevent(queue, &change, 1, null, 0, null) != 0)
            throw Unavailable("The archive worker could not watch its parent.");
        if (GetParentPid() != parent)
            Exit(70);
        // The background thread blocks without a timeout and retries only on EINTR. Any other
        // return, whether the exit event or an error, ends the process; the kqueue descriptor
        // stays open for it.
        new Thread(() =>
        {
            KEvent evt;
            while (Kevent(queue, null, 0, &evt, 1, null) < 0 &&
                   Marshal.GetLastPInvokeError() == EINTR)
            {
            }
            Exit(70);
        }) { IsBackground = true, Name = "LanteZo archive parent watch" }.Start();
    }

    [LibraryImport("libc", EntryPoint = "getrlimit", SetLastError = true)]
    internal static unsafe partial int GetRlimit(int resource, RLimit* limit);

    [LibraryImport("libc", EntryPoint = "task_get_special_port")]
    internal static partial int TaskGetSpecialPort(
        uint task,
        int which,
        out uint port);

    [LibraryImport("libc", EntryPoint = "proc_pidinfo", SetLastError = true)]
    private static unsafe partial int ProcPidInfo(
        int pid,
        int flavor,
        ulong argument,
        void* buffer,
        int size);

    [LibraryImport("libc", EntryPoint = "fstat")]
    private static unsafe partial int Fstat(int fd, byte* buffer);

    [LibraryImport("libc", EntryPoint = "fstat$INODE64")]
    private static unsafe partial int FstatInode64(int fd, byte* buffer);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, int argument);

    [LibraryImport("libc", EntryPoint = "kqueue", SetLastError = true)]
    private static partial int Kqueue();

    [LibraryImport("libc", EntryPoint = "kevent", SetLastError = true)]
    private static unsafe partial int Kevent(
        int queue,
        KEvent* changes,
        int changeCount,
        KEvent* events,
        int eventCount,
        TimeSpec* timeout);

    [LibraryImport("libc", EntryPoint = "_exit")]
    private static partial void Exit(int status);

    /// <summary>
    /// Field order and widths follow the 64-bit kernel struct kevent, 32 bytes in all.
    /// </summary>
    private struct KEvent
    {
        internal nuint Ident;
        internal short Filter;
        internal ushort Flags;
        internal uint FilterFlags;
        internal nint Data;
        internal nint UserData;
    }

    /// <summary>
    /// Matches the kernel's 8-byte proc_fdinfo; OpenDescriptors sizes its buffer and entry count
    /// from sizeof of this struct.
    /// </summary>
    private struct ProcFdInfo
    {
        internal int Descriptor;
        internal uint Type;
    }

    /// <summary>
    /// Soft and hard limits as the kernel's 64-bit unsigned rlim_t values.
    /// </summary>
    internal struct RLimit
    {
        internal ulong Current;
        internal ulong Maximum;
    }

    /// <summary>
    /// Kevent's timeout type; the parent watch passes null, so the wait never times out.
    /// </summary>
    private struct TimeSpec
    {
        internal long Seconds;
        internal long Nanoseconds;
    }
}
