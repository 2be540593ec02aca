/*
 * Creates, limits, checks and removes a per-task cgroup v2 directory under the caller's systemd
 * user service, and lets a worker process move itself into that directory. Create writes each
 * limit, reads it back, and keeps the parent directory handle as the instance's root. The worker
 * calls AttachCurrent, which looks up the same directory by nonce and checks it before joining.
 * The owning instance checks the limits again with VerifyLimits and watches the group through
 * ReadControl. It then calls Kill, Dispose or RetainForReview; every one of these is serialized on
 * a single lock.
 */
using System.Buffers;
using System.Globalization;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;
namespace LanteZo.Core.Archives.Linux;

/// <summary>
/// Owns one exclusive memory+process cgroup for one archive worker. Limits are
/// applied by root file descriptor operations before the worker is admitted and
/// are verified again before it is granted; no sibling or systemd group is
/// mutated or reused.
/// </summary>
internal sealed class LinuxArchiveCgroup : IDisposable
{
    internal const long MemoryMaximum = 768L * 1024 * 1024;
    internal const int ProcessThreadMaximum = 128;
    /// <summary>
    /// Pairs each controller name, as it appears in cgroup.subtree_control, with the label used in
    /// the missing-delegation message.
    /// </summary>
    private static readonly (string Control, string DelegatedKernelFile)[] requiredControllers = [
        ("cpu", "CPU"), ("memory", "memory"), ("pids", "processes (pids)") ];
    private readonly SafeFileHandle root;
    private readonly SafeFileHandle directory;
    private readonly FileIdentity identity;
    private readonly string leaf;
    /// <summary>
    /// Serializes limit checks, reads, kill and disposal so that the disposed flag and the two
    /// handles change together.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;
    internal string Path { get; }
    internal string RelativePath { get; }
    internal Guid Nonce { get; }
    private LinuxArchiveCgroup(SafeFileHandle root, SafeFileHandle directory, string path,
        string relativePath, string leaf, Guid nonce) {
        this.root = root; this.directory = directory; this.leaf = leaf;
        Path = path; RelativePath = relativePath; Nonce = nonce;
        // This stat of the freshly opened leaf is the reference identity that EnsureLive later
        // compares against.
        identity = UnixFiles.Stat(directory)?.Identity ?? throw LinuxArchiveNative.Unavailable(
            "The native archive controller identity is unavailable.");
    }
    private static string UserRelativePath(uint uid) {
        var owner = uid.ToString(CultureInfo.InvariantCulture);
        return $"/user.slice/user-{owner}.slice/user@{owner}.service";
    }
    /// <summary>
    /// Returns null when both the parent's delegation and this process's placement are acceptable.
    /// Otherwise it returns a user-facing reason, and it turns the listed I/O, permission and
    /// support exceptions into one generic message.
    /// </summary>
    internal static string? DelegationProblem() {
        try {
            var uid = LinuxArchiveNative.RequireOrdinaryIdentity();
            using var root = LinuxArchiveNative.OpenDirectory("/sys/fs/cgroup" + UserRelativePath(uid));
            return DelegationProblem(root, uid) ?? SessionMigrationProblem(
                LinuxArchiveNative.ReadPath("/proc/self/cgroup", 4096), uid);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException) {
            return "LanteZo could not verify cgroup v2 delegation for CPU, memory and processes in the systemd user session.";
        }
    }
    private static string? DelegationProblem(SafeFileHandle root, uint uid) {
        LinuxArchiveNative.RequireCgroupFileSystem(root);
        var status = UnixFiles.Stat(root);
        // Fails unless the parent is owned by this uid and has neither bit of 0x12 set in its
        // mode, which are the group-write and other-write permission bits.
        if (status is not { Owner: var owner, Mode: var mode } || owner != uid
            || (mode & 0x12u) != 0) {
            throw LinuxArchiveNative.Unavailable("The delegated archive controller is not privately writable by this user.");
        }
        return MissingControllerProblem(LinuxArchiveNative.ReadAt(root, "cgroup.subtree_control", 4096));
    }
    internal static string? MissingControllerProblem(string controllerText) {
        // Splitting on whitespace with empty entries removed means that "cpu memory" gives
        // ["cpu","memory"]. That input leaves pids missing, so the message ends with "processes
        // (pids).".
        var enabled = controllerText.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        var missing = requiredControllers
            .Where(controller => !enabled.Contains(controller.Control, StringComparer.Ordinal))
            .Select(controller => controller.DelegatedKernelFile)
            .ToArray();
        return missing.Length == 0 ? null :
            "The systemd user session is missing cgroup delegation for " +
            string.Join(", ", missing) + ".";
    }
    internal static string? SessionMigrationProblem(string membership, uint uid) {
        var expected = "0::" + UserRelativePath(uid);
        var lines = membership.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return lines.Length == 1 && (lines[0] == expected || lines[0].StartsWith(expected + "/", StringComparison.Ordinal))
            ? null
            : "This login is outside the delegated systemd user service; the archive worker cannot enter its cgroup. Start LanteZo in a user-service PTY (for example with systemd-run --user --pty).";
    }
    internal static LinuxArchiveCgroup Create(Guid nonce) {
        if (nonce == Guid.Empty) {
            throw new ArgumentException("A task nonce is required.");
        }
        var uid = LinuxArchiveNative.RequireOrdinaryIdentity();
        var relativeParent = UserRelativePath(uid);
        var parentPath = "/sys/fs/cgroup" + relativeParent;
        var parent = LinuxArchiveNative.OpenDirectory(parentPath);
        var leaf = "lantezo-archive-" + nonce.ToString("N");
        var created = false;
        SafeFileHandle? directory = null;
        LinuxArchiveCgroup? attached = null;
        try {
            // The delegation check runs on the very handle that the directory will be created
            // under, not on a separately opened path.
            var delegation = DelegationProblem(parent, uid);
            if (delegation is not null) {
                throw LinuxArchiveNative.Unavailable(delegation);
            }
            // EEXIST, races or silent admittance of an unowned group are all
            // refused: a new nonce-specific child is the only permitted owner.
            if (LinuxArchiveNative.MkdirAt(checked((int)parent.DangerousGetHandle()), leaf, 0x1C0) !=
                0) {
                throw LinuxArchiveNative.Unavailable(
                    "An exclusive archive controller could not be created; no existing group is reused.");
            }
            // Set only after mkdir succeeds, so the cleanup path removes a directory only when
            // this call made it.
            created = true;
            // Opening the leaf relative to the parent handle, rather than by full path, ties the
            // new handle to the directory that was just created.
            directory = LinuxArchiveNative.OpenAt(parent, leaf, false, true);
            LinuxArchiveNative.RequireCgroupFileSystem(directory);
            // From here the instance owns the parent handle as its root, so cleanup goes through
            // attached.Dispose instead of disposing parent directly.
            attached = new LinuxArchiveCgroup(parent, directory, parentPath + "/" + leaf,
                relativeParent + "/" + leaf, leaf, nonce);
            attached.Set("memory.max", MemoryMaximum.ToString(CultureInfo.InvariantCulture));
            attached.Set("memory.swap.max", "0");
            attached.Set("memory.oom.group", "1");
            attached.Set("pids.max", ProcessThreadMaximum.ToString(CultureInfo.InvariantCulture));
            // No child may be created below a worker.
            attached.Set("cgroup.max.depth", "0");
            attached.Set("cgroup.max.descendants", "0");
            // Repeats every value after all writes, so a later write that changed an earlier
            // control is also caught.
            attached.VerifyLimits();
            return attached;
        } catch {
            // Dispose removes the now-empty leaf and releases both handles. If it throws, its
            // exception replaces the one being rethrown.
            if (attached is not null) {
                attached.Dispose();
            } else {
                directory?.Dispose();
                try {
                    // The 0x200 flag asks unlinkat to remove a directory (AT_REMOVEDIR). A failure
                    // here is reported with the path instead of the original error.
                    if (created && LinuxArchiveNative.UnlinkAt(checked((int)parent.DangerousGetHandle()), leaf,
                        0x200) != 0) {
                        throw LinuxArchiveNative.Unavailable(
                            "The incomplete archive controller must be reviewed: " + parentPath + "/" + leaf);
                    }
                } finally {
                    parent.Dispose();
                }
            }
            throw;
        }
    }
    private void Set(string name, string value) {
        LinuxArchiveNative.WriteAt(directory, name, value + "\n");
        // The kernel's reading must match the written text exactly after the trailing newline is
        // removed. For memory.max that text is 805306368, which is 768 MiB in bytes.
        if (LinuxArchiveNative.ReadAt(directory, name, 4096).TrimEnd('\n') != value) {
            throw LinuxArchiveNative.Unavailable("The archive kernel control was not applied exactly.");
        }
    }
    internal void VerifyLimits() {
        lock (gate) {
            // The lock is held while EnsureLive confirms that the handle still refers to the
            // directory Create made, then the values are read.
            EnsureLive();
            (string Name, string Value)[] expected = [("memory.max",
                    MemoryMaximum.ToString(CultureInfo.InvariantCulture)),
                ("memory.swap.max", "0"), ("memory.oom.group", "1"), ("pids.max",
                    ProcessThreadMaximum.ToString(CultureInfo.InvariantCulture)),
                ("cgroup.max.depth", "0"), ("cgroup.max.descendants", "0")];
            foreach (var (name, value) in expected) {
                if (LinuxArchiveNative.ReadAt(directory, name, 4096).TrimEnd('\n') != value) {
                    throw LinuxArchiveNative.Unavailable(
                        "The archive worker's hard kernel controls changed or are unavailable.");
                }
            }
        }
    }
    internal string ReadControl(string name) {
        // Only these read-only observation files may be read; any other name is rejected before
        // the lock is taken.
        if (name is not ("memory.current" or "memory.peak" or "memory.events" or "cgroup.events" or
            "cpu.stat" or "cgroup.procs" or "pids.current")) {
            throw new ArgumentException("Unsupported archive observation.");
        }
        lock (gate) {
            EnsureLive();
            return LinuxArchiveNative.ReadAt(directory, name, 4096);
        }
    }
    /// <summary>
    /// Writing 1 to cgroup.kill is a cgroup v2 feature that kills every process in the group. After
    /// dispose or retain this method does nothing, and it does not call EnsureLive.
    /// </summary>
    internal void Kill() {
        lock (gate) {
            if (!disposed) {
                LinuxArchiveNative.WriteAt(directory, "cgroup.kill", "1\n");
            }
        }
    }
    /// <summary>
    /// Runs inside the worker. Limits are checked before the process ID is written to cgroup.procs,
    /// and the membership is then checked again by fresh lookup.
    /// </summary>
    internal static void AttachCurrent(Guid nonce) {
        using var view = OpenWorkerView(nonce);
        VerifyWorkerLimits(view.Handle);
        LinuxArchiveNative.WriteAt(view.Handle, "cgroup.procs", Environment.ProcessId
            .ToString(CultureInfo.InvariantCulture) + "\n");
        VerifyCurrent(nonce);
    }
    internal static string VerifyCurrent(Guid nonce) {
        using var view = OpenWorkerView(nonce);
        VerifyWorkerLimits(view.Handle);
        // The text must be exactly one line naming this leaf. A process outside the leaf, or an
        // extra hierarchy line, therefore fails.
        if (LinuxArchiveNative.ReadPath("/proc/self/cgroup", 4096) != "0::" + view.RelativePath + "\n") {
            throw LinuxArchiveNative.Unavailable("The archive worker is not in its expected native memory controller.");
        }
        // The membership list must hold this process alone. Any other process in the group makes
        // the check fail.
        if (LinuxArchiveNative.ReadAt(view.Handle, "cgroup.procs", 4096) != Environment.ProcessId
            .ToString(CultureInfo.InvariantCulture) + "\n") {
            throw LinuxArchiveNative.Unavailable("The archive controller contains unexpected process members.");
        }
        return "/sys/fs/cgroup" + view.RelativePath;
    }
    private static WorkerView OpenWorkerView(Guid nonce) {
        if (nonce == Guid.Empty) {
            throw new ArgumentException("A task nonce is required.");
        }
        var uid = LinuxArchiveNative.RequireOrdinaryIdentity();
        var relativeParent = UserRelativePath(uid);
        var leaf = "lantezo-archive-" + nonce.ToString("N");
        var relativePath = $"{relativeParent}/{leaf}";
        // The worker has no owning instance, so it rebuilds the path from its own uid and the
        // nonce. The ownership and mode checks below stand in for Create's checks.
        var directory = LinuxArchiveNative.OpenDirectory("/sys/fs/cgroup" + relativePath);
        try {
            LinuxArchiveNative.RequireCgroupFileSystem(directory);
            var status = UnixFiles.Stat(directory);
            if (status is not { Owner: var owner, Mode: var mode } || owner != uid
                || (mode & 0x12u) != 0) {
                throw LinuxArchiveNative.Unavailable("The worker's native archive controller has unexpected ownership.");
            }
            return new WorkerView(directory, relativePath);
        } catch {
            directory.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Uses the same expected values as VerifyLimits but works on a bare handle, without the lock
    /// or the identity check.
    /// </summary>
    private static void VerifyWorkerLimits(SafeFileHandle directory) {
        (string Name, string Value)[] expected = [("memory.max",
                MemoryMaximum.ToString(CultureInfo.InvariantCulture)),
            ("memory.swap.max", "0"), ("memory.oom.group", "1"), ("pids.max",
                ProcessThreadMaximum.ToString(CultureInfo.InvariantCulture)),
            ("cgroup.max.depth", "0"), ("cgroup.max.descendants", "0")];
        foreach (var (name, value) in expected) {
            if (LinuxArchiveNative.ReadAt(directory, name, 4096).TrimEnd('\n') != value) {
                throw LinuxArchiveNative.Unavailable(
                    "The archive worker's native resource controls are missing or changed.");
            }
        }
    }
    private sealed record WorkerView(SafeFileHandle Handle, string RelativePath) : IDisposable {
        public void Dispose() => Handle.Dispose();
    }
    private void EnsureLive() {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Reopens the leaf by name under the root and compares it with the stored identity. This
        // detects a directory that was removed and recreated under the same name, or a handle that
        // now refers to a different object.
        using var live = LinuxArchiveNative.OpenAt(root, leaf, false, true);
        if (UnixFiles.Stat(live)?.Identity != identity || UnixFiles.Stat(directory)?.Identity != identity) {
            throw LinuxArchiveNative.Unavailable("The archive controller is a different kernel object; retain it for review.");
        }
    }
    /// <summary>
    /// Releases the handles and marks the instance disposed without removing the directory. A later
    /// Dispose then returns immediately and leaves the group in place.
    /// </summary>
    internal void RetainForReview() {
        lock (gate) {
            if (!disposed) {
                disposed = true;
                directory.Dispose();
                root.Dispose();
            }
        }
    }
    public void Dispose() {
        lock (gate) {
            if (disposed) {
                return;
            }
            EnsureLive();
            // Removal is refused while cgroup.procs lists any process or cgroup.events reports
            // "populated 1". Callers must therefore kill and reap the worker before disposing.
            if (!LinuxArchiveNative.ReadAt(directory, "cgroup.procs", 4096).AsSpan().Trim().IsEmpty ||
                LinuxArchiveNative.ReadAt(directory, "cgroup.events", 4096)
                    .Split('\n').Contains("populated 1", StringComparer.Ordinal)) {
                throw LinuxArchiveNative.Unavailable(
                    "The archive controller is still populated; stop/reap its owned worker before cleanup.");
            }
            if (LinuxArchiveNative.UnlinkAt(checked((int)root.DangerousGetHandle()), leaf, 0x200) != 0) {
                throw LinuxArchiveNative.Unavailable("The empty archive controller could not be removed: " + Path);
            }
            // The instance is marked disposed only after the directory is removed. If any earlier
            // check throws, the handles stay open and Dispose can be tried again.
            disposed = true;
            directory.Dispose();
            root.Dispose();
        }
    }
}
