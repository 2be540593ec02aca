/*
 * Confines the Linux archive worker in two stages: a launcher started with a nonce, parent process
 * ID, CPU budget and cancellation pipe checks those facts, attaches a cgroup, sets CPU and
 * privilege limits, narrows inherited descriptors and re-executes the same binary in worker mode
 * with the same arguments. The worker re-verifies what the launcher set up from inside, reads its
 * loaded libraries to build a read-only path list, installs the syscall policy and then a Landlock
 * read policy, and only then runs the parser. Bundle validation checks the package directory and
 * sets the byte budget that the worker's system reads continue from.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Linux;

/// <summary>Confinement primitives shared by the two mutually exclusive Linux archive runtime entrypoints.</summary>
internal static partial class LinuxArchiveIsolation {
    /// <summary>
    /// Expected as args[0] by Parse; RunLauncher swaps it for WorkerArgument before re-executing,
    /// so each mode only accepts its own argument vector.
    /// </summary>
    internal const string LauncherArgument = "--archive-linux-launch";
    internal const string WorkerArgument = "--archive-linux-worker";
    /// <summary>
    /// 256 MiB (268,435,456 bytes), shared between the bundle walk and the worker's system library
    /// reads, which continue from the bundle's total.
    /// </summary>
    internal const long ReadableAssetMaximum = 256L << 20;
    /// <summary>
    /// Both RuntimeProblem and ApplyReadPolicy compare the kernel-reported Landlock ABI against
    /// this floor.
    /// </summary>
    private const int MinimumLandlockAbi = 8;
    /// <summary>
    /// Caches BundleProblem results per executable path, including null for a valid bundle, so each
    /// path is validated at most once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> bundleProblems = new(StringComparer.Ordinal);

    /// <summary>
    /// CancellationDescriptor is the pipe descriptor number that ArchiveWorkerCancellation.Parse
    /// takes from the last two arguments, narrowed to int.
    /// </summary>
    internal readonly record struct Startup(Guid Nonce, int Parent, int CpuSeconds, int CancellationDescriptor);

    [LibraryImport("libc", EntryPoint = "getppid")]
    private static partial int GetParentPid();

    /// <summary>
    /// Both modes share the layout mode, nonce, parent, cpu, one or more middle arguments, then the
    /// cancellation argument and its nonce.
    /// </summary>
    internal static Startup Parse(string[] args, string mode) {
        // The round-trip comparisons reject numbers that parse but are not canonical, e.g. "0123"
        // parses to 123 but "123" != "0123"; NumberStyles.None already rules out signs and spaces.
        // Parent must exceed 1 and CPU seconds must lie in 1..7200.
        if (args.Length is < 6 or > 64 || args[0] != mode ||
            !Guid.TryParseExact(args[1], "D", out var nonce) || nonce == Guid.Empty ||
            !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var parent) || parent <= 1 ||
            !int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var cpu) || cpu is < 1 or > 7200 ||
            args[2] != parent.ToString(CultureInfo.InvariantCulture) ||
            args[3] != cpu.ToString(CultureInfo.InvariantCulture) ||
            args.Any(a => a.Length > 4096 || a.IndexOf('\0') >= 0))
            throw new ArgumentException("Invalid Linux archive startup facts.");

        // Index-from-end keeps these as the final two arguments however many arguments sit between
        // index 3 and them.
        var cancellationArgument = args[^2];
        var cancellationNonce = args[^1];
        var cancellation = ArchiveWorkerCancellation.Parse(cancellationArgument, cancellationNonce);
        // Parse returns a wider value; anything above int.MaxValue could not be passed to the
        // int-based fcntl and statx checks.
        if (cancellation > int.MaxValue)
            throw new ArgumentException("Invalid Linux archive cancellation descriptor.");

        return new(nonce, parent, cpu, (int)cancellation);
    }

    [LibraryImport("libc", EntryPoint = "getrlimit", SetLastError = true)]
    private static unsafe partial int GetRlimit(int resource, RLimit* limit);

    [LibraryImport("libc", EntryPoint = "setrlimit", SetLastError = true)]
    private static unsafe partial int SetRlimit(int resource, RLimit* limit);

    /// <summary>
    /// Returns 65 with the message on stderr for the four expected exception types; any other
    /// exception propagates. On success it never returns, because Exec replaces the process.
    /// </summary>
    internal static unsafe int RunLauncher(string[] args) {
        try {
            var startup = Parse(args, LauncherArgument);
            LinuxArchiveNative.RequireOrdinaryIdentity();
            // The parent is compared both before and after the prctl call that the message ties to
            // parent lifetime, so a parent that exits between the first check and the setting is
            // still caught.
            if (GetParentPid() != startup.Parent || LinuxArchiveProcessPolicy.Prctl(1, 9, 0, 0, 0) != 0 || GetParentPid() != startup.Parent)
                throw LinuxArchiveNative.Unavailable("The archive parent lifetime could not be established.");

            // The parent must write exactly these 32 bytes to stdin; ReadExactly throws on a short
            // stream, which surfaces as an IOException and exit code 65.
            Span<byte> presented = stackalloc byte[32];
            using (var input = Console.OpenStandardInput()) input.ReadExactly(presented);
            if (!presented.SequenceEqual(Authorization(startup.Nonce)))
                throw LinuxArchiveNative.Unavailable("The archive launcher did not receive its fixed startup authorization.");

            var executable = Environment.ProcessPath ?? throw LinuxArchiveNative.Unavailable("The archive worker executable is unavailable.");
            ValidateBundle(executable);
            // Runs after ValidateBundle, so no cgroup is joined for an unqualified bundle.
            LinuxArchiveCgroup.AttachCurrent(startup.Nonce);
            Trace("launcher attached");
            // Soft and hard limits are both set to the same value; ApplyWorker later reads
            // resource 0 back and requires both to equal CpuSeconds exactly.
            var limit = new RLimit { Current = (ulong)startup.CpuSeconds, Maximum = (ulong)startup.CpuSeconds };
            if (SetRlimit(0, &limit) != 0 || LinuxArchiveProcessPolicy.Prctl(38, 1, 0, 0, 0) != 0)
                throw LinuxArchiveNative.Unavailable("The archive worker's CPU/privilege controls could not be applied.");

            // Checks the cancellation pipe before the descriptor-range call below, since that call
            // also covers this descriptor.
            VerifyCancellationDescriptor(startup.CancellationDescriptor);
            // Covers every descriptor from 3 up to uint.MaxValue, which is why the worker's
            // inventory then requires flag bit 1 on every descriptor above 2 except the
            // cancellation pipe.
            if (LinuxArchiveNative.Syscall(436, 3, unchecked((nint)uint.MaxValue), 4, 0, 0, 0) != 0)
                throw LinuxArchiveNative.Unavailable("The archive worker could not exclude inherited descriptors.");
            // Resets the cancellation pipe's descriptor flags after the range call so that it
            // alone survives the exec, matching the exemption in VerifyDescriptors.
            if (Fcntl(startup.CancellationDescriptor, 2) != 0)
                throw LinuxArchiveNative.Unavailable("The archive cancellation pipe could not be retained.");

            // A copy keeps the caller's array unchanged; only args[0] differs, so the worker
            // parses the same nonce, parent, CPU and cancellation values.
            var workerArgs = (string[])args.Clone();
            workerArgs[0] = WorkerArgument;
            Trace("launcher exec");
            // Execv only returns on failure, so reaching the next line means the worker did not
            // start.
            Exec(executable, workerArgs);
            throw LinuxArchiveNative.Unavailable("The confined archive runtime could not start.");
        }
        catch (Exception error) when (error is IOException or ArgumentException or PlatformNotSupportedException or UnauthorizedAccessException) {
            Console.Error.WriteLine(error.Message);
            return 65;
        }
    }

    /// <summary>
    /// Layout: an 8-byte fixed prefix, then the 16 nonce bytes, then 8 zero bytes; an empty nonce
    /// is refused so the token cannot be all-zero apart from the prefix.
    /// </summary>
    internal static byte[] Authorization(Guid nonce) {
        if (nonce == Guid.Empty)
            throw new ArgumentException("A startup nonce is required.");

        var value = new byte[32];
        "FCALNX1\0"u8.CopyTo(value);
        // Big-endian writing fixes the byte order whatever the host's endianness, so parent and
        // launcher produce the same 32 bytes for the same nonce.
        nonce.TryWriteBytes(value.AsSpan(8, 16), bigEndian: true, out _);
        return value;
    }

    /// <summary>
    /// All isolation in ApplyWorker finishes before the action is queued to the parser thread; any
    /// failure there throws before a thread exists.
    /// </summary>
    internal static int RunWorker(string[] args, Func<Startup, int> action) {
        ArgumentNullException.ThrowIfNull(action);
        var startup = ApplyWorker(args);
        return RunParser(() => action(startup));
    }

    /// <summary>
    /// Returns the action's result, rethrows its exception with the original stack, or returns 65
    /// if the action never ran and ProtectMainLifetime did not throw.
    /// </summary>
    internal static int RunParser(Func<int> action) {
        ArgumentNullException.ThrowIfNull(action);
        var result = 65;
        Exception? failure = null;
        // The parser runs only after authorization succeeds.
        var authorized = false;
        Trace("worker global policies installed");
        using var begin = new ManualResetEventSlim();
        // The thread is started before ProtectMainLifetime but blocks on the event, so the action
        // can only run after the flag has been set.
        var thread = new Thread(() => {
            begin.Wait();
            if (!authorized)
                return;

            try {
                result = action();
            }
            catch (Exception caught) {
                failure = caught;
            }
        }) { IsBackground = true, Name = "LanteZo confined archive parser" };
        thread.Start();
        Trace("worker parser thread created");
        // The finally always releases and joins the thread; if ProtectMainLifetime throws, the
        // thread sees authorized false and exits, and that exception propagates after the join.
        try {
            LinuxArchiveProcessPolicy.ProtectMainLifetime();
            authorized = true;
        }
        finally {
            begin.Set();
            thread.Join();
        }
        // Capture and Throw keep the parser's original stack trace on the rethrown exception.
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();

        return result;
    }

    /// <summary>
    /// Verifies from inside what the launcher set up, then loads what it will need before locking
    /// down: each check throws an unavailable error, and the final read policy limits what later
    /// code may open.
    /// </summary>
    private static unsafe Startup ApplyWorker(string[] args) {
        var startup = Parse(args, WorkerArgument);
        LinuxArchiveNative.RequireOrdinaryIdentity();
        VerifyEnvironment();
        var dumpable = 0;
        // Prctl option 2 must report the 9 the launcher passed to option 1, and option 39 must
        // report the 1 the launcher passed to option 38; a different parent process ID means the
        // launcher's parent is gone.
        if (GetParentPid() != startup.Parent || LinuxArchiveProcessPolicy.Prctl(2, (nint)(&dumpable), 0, 0, 0) != 0 || dumpable != 9 || LinuxArchiveProcessPolicy.Prctl(39, 0, 0, 0, 0) != 1)
            throw LinuxArchiveNative.Unavailable("The archive worker's actual parent/privilege controls do not match its startup facts.");

        // Reads back resource 0, which the launcher set; a missing limit or any value other than
        // CpuSeconds fails.
        var actualLimit = default(RLimit);
        if (GetRlimit(0, &actualLimit) != 0 || (long)actualLimit.Current != startup.CpuSeconds || (long)actualLimit.Maximum != startup.CpuSeconds)
            throw LinuxArchiveNative.Unavailable("The archive worker has no exact finite CPU limit.");

        var groupPath = LinuxArchiveCgroup.VerifyCurrent(startup.Nonce);
        Trace("worker resource controls verified");
        VerifyDescriptors(startup.CancellationDescriptor);
        Trace("worker descriptor inventory verified");
        var executable = Environment.ProcessPath ?? throw LinuxArchiveNative.Unavailable("The archive worker executable is unavailable.");
        var (root, bytes) = ValidateBundle(executable);
        // Hashing and deflating once here makes the runtime load whatever these need before
        // ReadLeaves reads /proc/self/maps, so those files are in the read list.
        _ = SHA256.HashData([]);
        using (var memory = new MemoryStream()) {
            using (var deflate = new System.IO.Compression.DeflateStream(memory, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                deflate.WriteByte(0);
        }
        // The bundle's byte total is passed on so system library reads share the same 256 MiB
        // budget.
        var readPaths = ReadLeaves(root, bytes, groupPath);
        Trace("worker assets warmed");
        // Ordered before the syscall and filesystem policies; the final parent check follows them,
        // since installing them takes time.
        if (LinuxArchiveProcessPolicy.Prctl(4, 0, 0, 0, 0) != 0)
            throw LinuxArchiveNative.Unavailable("The archive worker could not refuse external tracing.");

        LinuxArchiveProcessPolicy.Apply(readOnlyPaths: true);
        Trace("worker syscall policy installed");
        ApplyReadPolicy(readPaths);
        Trace("worker filesystem policy installed");
        // Landlock rules installed after this point cannot be lifted, so the parent is checked
        // once more before the parser is allowed to run.
        if (GetParentPid() != startup.Parent)
            throw LinuxArchiveNative.Unavailable("The archive parent exited during isolation.");

        return startup;
    }

    /// <summary>
    /// Writes only when the variable is exactly "1"; any other value, including unset, keeps stderr
    /// quiet.
    /// </summary>
    private static void Trace(string phase) {
        if (Environment.GetEnvironmentVariable("LANTEZO_ARCHIVE_LINUX_QUAL_DIAGNOSTICS") == "1")
            Console.Error.WriteLine("Archive qualification: " + phase);
    }

    /// <summary>
    /// A factory that throws another exception type adds nothing to the cache, so the same path is
    /// validated again on the next call.
    /// </summary>
    internal static string? BundleProblem(string executable)
        => bundleProblems.GetOrAdd(executable, static path
            => { try { ValidateBundle(path); return null; } catch (Exception error) when (error is IOException or ArgumentException or PlatformNotSupportedException or UnauthorizedAccessException) { return error.Message; } });

    /// <summary>
    /// Combines live probes: the cgroup delegation check and the kernel's reported Landlock ABI.
    /// </summary>
    internal static string? RuntimeProblem()
        => RuntimeProblem(LinuxArchiveCgroup.DelegationProblem(), LandlockAbi());

    /// <summary>
    /// Joins the delegation problem (when there is one) with an unmet Landlock requirement; null when both
    /// pass.
    /// </summary>
    internal static string? RuntimeProblem(string? delegationProblem, long landlockAbi) {
        // With a sufficient ABI only the delegation problem remains, which may be null.
        if (landlockAbi >= MinimumLandlockAbi)
            return delegationProblem;

        // The ABI probe returns a negative value when Landlock cannot be queried; zero or below is
        // reported as unavailable. For example, delegation "D." and ABI 5 yield "D. Archive
        // writing requires Landlock ABI 8 or later. This kernel provides ABI 5."
        var observed = landlockAbi > 0
            ? $"This kernel provides ABI {landlockAbi}."
            : "Landlock is unavailable.";
        var landlock = $"Archive writing requires Landlock ABI {MinimumLandlockAbi} or later. {observed}";
        return delegationProblem is null ? landlock : $"{delegationProblem} {landlock}";
    }

    /// <summary>True when <paramref name="root"/> (a real path) is the mounted AppImage's own contents.</summary>
    internal static bool InAppImage(string root) {
        // Both variables must be non-empty; only APPDIR is compared with root, and it must be an
        // absolute path.
        var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        var appDir = Environment.GetEnvironmentVariable("APPDIR");
        if (string.IsNullOrEmpty(appImage) || string.IsNullOrEmpty(appDir) || !Path.IsPathFullyQualified(appDir))
            return false;

        string resolved;
        try {
            resolved = LanteZo.Core.FileSystem.UnixFiles.RealPath(appDir) ?? appDir;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) {
            resolved = appDir;
        }
        // Trimming '/' lets "/x/" and "/x" compare alike; an APPDIR of "/" trims to empty and
        // never matches.
        resolved = resolved.TrimEnd('/');
        // The '/' suffix stops prefix matches on sibling names: with APPDIR "/tmp/app", root
        // "/tmp/app/bin" matches, but "/tmp/apps" does not.
        return resolved.Length > 0 && (root == resolved || root.StartsWith(resolved + '/', StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the executable's directory and the total size of its regular files, which ReadLeaves
    /// uses as the starting spend against ReadableAssetMaximum.
    /// </summary>
    internal static (string Root, long MappableBytes) ValidateBundle(string executable) {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException();
        // Requiring the path to equal its own real path rejects symlinked or non-normalized
        // locations, so root is the directory that actually holds the files.
        if (!Path.IsPathFullyQualified(executable) || LanteZo.Core.FileSystem.UnixFiles.RealPath(executable) != executable)
            throw LinuxArchiveNative.Unavailable("The Linux archive executable must be an exact local package path.");

        // The executable's own directory is treated as the whole bundle.
        var root = Path.GetDirectoryName(executable)!;
        if (InAppImage(root))
            throw LinuxArchiveNative.Unavailable("Archive writing is not available from the AppImage: its mounted image is not a qualified place for the confined archive worker. Install LanteZo's .deb package, or extract the AppImage (--appimage-extract) into a folder on an ext4 drive.");

        // Only an ext4 volume is accepted; the directory handle is closed right after the check.
        using (var directory = LinuxArchiveNative.OpenDirectory(root))
            if (LanteZo.Core.Archives.Unix.UnixArchiveVolume.Observe(directory).FileSystem != "ext4")
                throw LinuxArchiveNative.Unavailable("This Linux archive bundle filesystem has not been qualified.");
        if (!File.Exists(Path.Combine(root, "libcoreclr.so")) ||
            !File.Exists(Path.Combine(root, "LanteZo.Core.dll")) ||
            !File.Exists(Path.Combine(root, "System.Private.CoreLib.dll")))
            throw LinuxArchiveNative.Unavailable("This Linux archive route requires a separately qualified self-contained worker bundle.");

        // Each entry must belong to the superuser (0) or to this same ordinary identity.
        var owner = LinuxArchiveNative.RequireOrdinaryIdentity();
        var bytes = 0L;
        var entries = 0;
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));
        while (pending.TryDequeue(out var entry)) {
            // Breadth-first walk with the root at depth 0; an entry more than 16 levels down, or
            // the 16,385th entry visited, stops validation.
            if (++entries > 16384 || entry.Depth > 16)
                throw LinuxArchiveNative.Unavailable("The Linux archive bundle exceeds its inventory limit.");

            var stat = LanteZo.Core.FileSystem.UnixFiles.Stat(entry.Path, followLinks: false)
                ?? throw LinuxArchiveNative.Unavailable("The Linux archive bundle cannot be inspected.");
            // Mode mask 0x12 (octal 022) tests group and other write bits; links are refused
            // outright, so nothing outside the directory tree is followed.
            if (stat.IsLink || (stat.Owner != 0 && stat.Owner != owner) || (stat.Mode & 0x12) != 0)
                throw LinuxArchiveNative.Unavailable("The Linux archive bundle has linked or externally writable assets.");

            if (stat.IsDirectory) {
                foreach (var child in Directory.EnumerateFileSystemEntries(entry.Path)) {
                    // Counting queued children together with visited entries stops a large
                    // directory from growing the queue past the inventory limit before those
                    // children are dequeued.
                    if (pending.Count + entries >= 16384)
                        throw LinuxArchiveNative.Unavailable("The Linux archive bundle has too many assets.");

                    pending.Enqueue((child, entry.Depth + 1));
                }
            } else if (!stat.IsRegular || stat.Size < 0 || stat.Size > ReadableAssetMaximum - bytes)
                throw LinuxArchiveNative.Unavailable("The Linux archive bundle exceeds its read-only mapping budget.");
            else
                bytes += stat.Size;
        }

        return (root, bytes);
    }

    /// <param name="groupPath">The attached cgroup's verified path.</param>
    private static IReadOnlyList<(string Path, bool Directory)> ReadLeaves(string root, long bytes, string groupPath) {
        // Maps each path to whether it is a directory; directories get directory reads in
        // ApplyReadPolicy, files and devices only file reads.
        var result = new Dictionary<string, bool>(StringComparer.Ordinal) {
            [root] = true,
            ["/proc/self"] = true,
            [groupPath] = true,
            ["/sys/devices/system/cpu"] = true
        };
        // Only the first 65536 bytes of the map listing are read, so mappings beyond that are not
        // listed.
        foreach (var line in LinuxArchiveNative.ReadPath("/proc/self/maps", 65536).Split('\n')) {
            var fields = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
            // Anonymous mappings have no sixth field and are skipped, as are pseudo-names such as
            // "[heap]" that do not start with '/'.
            if (fields.Length != 6 || fields[5][0] != '/' || fields[5].StartsWith("/memfd:", StringComparison.Ordinal))
                continue;

            var mapped = fields[5];
            if (mapped.Contains('\\') || mapped.EndsWith(" (deleted)", StringComparison.Ordinal))
                throw LinuxArchiveNative.Unavailable("A mapped runtime asset has an unsupported or deleted name.");
            // Files inside the bundle are already covered by the root directory rule and were
            // budgeted by ValidateBundle.
            if (mapped.StartsWith(root + "/", StringComparison.Ordinal))
                continue;

            // The real path, not the mapped name, must lie under /usr/lib/, so a link there
            // pointing elsewhere is refused.
            var real = LanteZo.Core.FileSystem.UnixFiles.RealPath(mapped) ?? throw LinuxArchiveNative.Unavailable("A mapped system asset cannot be resolved.");
            if (!real.StartsWith("/usr/lib/", StringComparison.Ordinal))
                throw LinuxArchiveNative.Unavailable("The archive runtime mapped an asset outside its package or system libraries.");

            AddSystemFile(real);
        }

        // Optional files are added only if they exist, and through their real paths, so a link
        // such as /etc/localtime is recorded as its target.
        foreach (var system in new[] { "/etc/ld.so.cache", "/etc/localtime", "/usr/share/zoneinfo/UTC" }) {
            if (File.Exists(system))
                AddSystemFile(LanteZo.Core.FileSystem.UnixFiles.RealPath(system) ?? throw LinuxArchiveNative.Unavailable("A runtime system read cannot be resolved."));
        }

        // Devices are added as non-directories without the ownership and budget checks.
        foreach (var device in new[] { "/dev/null", "/dev/urandom", "/dev/random" })
            result[device] = false;

        return result.Select(static pair => (pair.Key, pair.Value)).ToArray();

        // Skips paths already listed, so a library mapped in several segments is counted once
        // against the budget.
        void AddSystemFile(string path) {
            if (result.ContainsKey(path))
                return;

            var stat = LanteZo.Core.FileSystem.UnixFiles.Stat(path, followLinks: false) ??
                throw LinuxArchiveNative.Unavailable("The archive runtime's system leaf cannot be inspected.");
            // System reads must be regular, non-link, superuser-owned files without group or other
            // write bits, and must fit the remaining budget.
            if (!stat.IsRegular || stat.IsLink || stat.Owner != 0 || (stat.Mode & 0x12) != 0 ||
                stat.Size < 0 || stat.Size > ReadableAssetMaximum - bytes)
                throw LinuxArchiveNative.Unavailable("The archive runtime's system reads exceed their permission/mapping budget.");

            bytes += stat.Size;
            result[path] = false;
        }
    }

    /// <summary>
    /// A negative result means the ABI could not be queried; RuntimeProblem reports that case as
    /// unavailable.
    /// </summary>
    private static long LandlockAbi() => LinuxArchiveNative.Syscall(444, 0, 0, 1, 0, 0, 0);

    /// <summary>
    /// Builds a ruleset that handles the 16 low filesystem access bits, both network bits and both
    /// scope bits, so anything no rule grants is denied; each listed path then gets read access
    /// only.
    /// </summary>
    private static unsafe void ApplyReadPolicy(IReadOnlyList<(string Path, bool Directory)> paths) {
        if (LandlockAbi() < MinimumLandlockAbi)
            throw LinuxArchiveNative.Unavailable($"This archive route requires Landlock ABI {MinimumLandlockAbi} all-thread enforcement.");

        const ulong networkAll = (1UL << 0) | (1UL << 1);
        const ulong scoped = 1UL | 2UL;
        const ulong readFile = 1UL << 2;
        const ulong readDirectory = 1UL << 3;
        const int addRule = 1;
        const int restrictAllThreads = 1 << 3;
        var ruleset = new Ruleset { FileSystem = (1UL << 16) - 1, Network = networkAll, Scoped = scoped };
        // A negative result is a failure; a non-negative one is the ruleset descriptor, owned and
        // closed by the SafeFileHandle below.
        var descriptor = LinuxArchiveNative.Syscall(444, (nint)(&ruleset), sizeof(Ruleset), 0, 0, 0, 0);
        if (descriptor < 0)
            throw LinuxArchiveNative.Unavailable("The archive filesystem policy could not be created.");

        using (var handle = new SafeFileHandle((nint)descriptor, true)) {
            foreach (var (path, isDirectory) in paths) {
                const int open = 0x200000 | 0x80000;
                // The path is opened only to be named in the rule; its handle is closed once the
                // rule has been added.
                var directory = OpenPath(path, open);
                if (directory < 0)
                    throw LinuxArchiveNative.Unavailable("A required archive runtime read could not be pinned.");

                using var parent = new SafeFileHandle(directory, true);
                // Every path gets file reads; directories also get directory listing, which covers
                // their whole subtree.
                var rule = new PathRule { Access = readFile | (isDirectory ? readDirectory : 0), Parent = directory };
                if (LinuxArchiveNative.Syscall(445, handle.DangerousGetHandle(), addRule, (nint)(&rule), 0, 0, 0) != 0)
                    throw LinuxArchiveNative.Unavailable("The archive filesystem read rule could not be installed.");
            }
            // The all-threads flag applies the policy to runtime threads that already exist, not
            // only the calling thread.
            if (LinuxArchiveNative.Syscall(446, handle.DangerousGetHandle(), restrictAllThreads, 0, 0, 0, 0) != 0)
                throw LinuxArchiveNative.Unavailable("The archive filesystem policy could not cover every runtime thread.");
        }
    }

    /// <summary>
    /// Enumerates /proc/self/fd: descriptors 0 to 2 and the cancellation pipe may stay open, and
    /// every other descriptor must carry flag bit 1, which the launcher's range call arranged.
    /// </summary>
    private static unsafe void VerifyDescriptors(int cancellation) {
        foreach (var name in Directory.GetFileSystemEntries("/proc/self/fd")) {
            if (!int.TryParse(Path.GetFileName(name), out var descriptor) || descriptor < 0)
                throw LinuxArchiveNative.Unavailable("The archive descriptor inventory is invalid.");

            var flags = Fcntl(descriptor, 1);
            if (flags < 0) {
                // The enumeration's own directory descriptor is listed but closed by the time it
                // is queried, so only that error is tolerated.
                if (Marshal.GetLastPInvokeError() != /* EBADF: the directory enumerator's own handle vanishes with it */ 9)
                    throw LinuxArchiveNative.Unavailable("The archive descriptor flags are unavailable.");
            }
            else if (descriptor > 2 && descriptor != cancellation && (flags & 1) == 0)
                throw LinuxArchiveNative.Unavailable("The archive runtime inherited an unapproved descriptor.");
        }

        // statx writes into the 256-byte buffer; the 16-bit file mode at offset 28 is masked with
        // 0xf000 to get the file type.
        const int statWidth = 256;
        byte* buffer = stackalloc byte[statWidth], empty = stackalloc byte[1];
        empty[0] = 0;
        // The statx syscall number differs by architecture, so it is chosen here.
        var statx = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 291 : 332;
        // An empty path with the empty-path flag makes statx describe the descriptor itself; each
        // standard stream's type must equal 0x1000, which the message names a pipe.
        for (var descriptor = 0; descriptor < 3; descriptor++)
            if (LinuxArchiveNative.Syscall(statx, descriptor, (nint)empty, 0x1000/*AT_EMPTY_PATH*/, 0x1/*STATX_TYPE*/, (nint)buffer, 0) != 0 ||
                ((ushort)Marshal.ReadInt16((nint)buffer, 28) & 0xf000) != 0x1000)
                throw LinuxArchiveNative.Unavailable("Archive standard streams must be parent-owned pipes.");

        VerifyCancellationDescriptor(cancellation);
    }

    /// <summary>
    /// Descriptors 0 to 2 are refused, the status flags' low two bits must be zero, which the
    /// message names read-only, and the file type must again be 0x1000.
    /// </summary>
    private static unsafe void VerifyCancellationDescriptor(int descriptor) {
        const int statWidth = 256;
        byte* name = stackalloc byte[statWidth], empty = stackalloc byte[1];
        empty[0] = 0;
        var statx = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 291 : 332;
        var flags = Fcntl(descriptor, 3);
        if (descriptor < 3 || flags < 0 || (flags & 3) != 0 ||
            LinuxArchiveNative.Syscall(statx, descriptor, (nint)empty, 0x1000, 0x1, (nint)name, 0) != 0 ||
            ((ushort)Marshal.ReadInt16((nint)name, 28) & 0xf000) != 0x1000)
            throw LinuxArchiveNative.Unavailable("The archive cancellation descriptor must be a read-only parent pipe.");
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive; any variable with one of these prefixes fails,
    /// whatever its value.
    /// </summary>
    private static void VerifyEnvironment() {
        foreach (var key in Environment.GetEnvironmentVariables().Keys.OfType<string>())
            if (key.StartsWith("LD_", StringComparison.Ordinal) || key.StartsWith("DYLD_", StringComparison.Ordinal) ||
                key.StartsWith("CORECLR_", StringComparison.Ordinal) || key.StartsWith("COMPlus_", StringComparison.Ordinal) ||
                key.StartsWith("DOTNET_STARTUP_", StringComparison.Ordinal) || key.StartsWith("DOTNET_ADDITIONAL_", StringComparison.Ordinal) ||
                key.StartsWith("DOTNET_SHARED_STORE", StringComparison.Ordinal))
                throw LinuxArchiveNative.Unavailable("The archive runtime inherited an unsupported loader environment.");
    }

    /// <summary>
    /// argv[0] is the executable and the arguments follow; the last slot stays zero as the
    /// terminator, hence Count + 2. .NET omits argv[0] from Main's args, so the worker's args[0] is
    /// the mode string.
    /// </summary>
    private static unsafe void Exec(string executable, IReadOnlyList<string> arguments) {
        var pointers = new nint[arguments.Count + 2];
        try {
            pointers[0] = Marshal.StringToCoTaskMemUTF8(executable);
            for (var i = 0; i < arguments.Count; i++)
                pointers[i + 1] = Marshal.StringToCoTaskMemUTF8(arguments[i]);
            fixed (nint* vector = pointers)
                Execv(executable, (nint)vector);
        }
        finally {
            // Runs only if execv returns, since a successful exec replaces the process image.
            foreach (var pointer in pointers)
                if (pointer != 0) Marshal.FreeCoTaskMem(pointer);
        }
    }

    [LibraryImport("libc", EntryPoint = "execv", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int Execv(string path, nint arguments);

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int OpenPath(string path, int flags);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, int argument = 0);

    /// <summary>
    /// Laid out to match the kernel's path rule: access bits first, then the opened path's
    /// descriptor.
    /// </summary>
    private struct PathRule
    {
        internal ulong Access;
        internal int Parent;
    }

    /// <summary>
    /// Passed with sizeof(Ruleset), 24 bytes, so the kernel reads all three access masks.
    /// </summary>
    private struct Ruleset
    {
        internal ulong FileSystem;
        internal ulong Network;
        internal ulong Scoped;
    }

    /// <summary>
    /// Current and Maximum are the soft and hard limits, in that order.
    /// </summary>
    private struct RLimit
    {
        internal ulong Current;
        internal ulong Maximum;
    }
}
