/*
 * Before running a worker callback, this code checks that the process is inside a confined ARM64
 * Linux guest. It checks its identity, groups and capabilities, every other process, its
 * parent-death signal and CPU limit, and its environment. It also checks the memory size, cgroup
 * membership and limits, the root file system, the /worker runtime files and every open
 * descriptor. Run calls Verify first, and any mismatch throws the exception built by Unavailable
 * before anything else happens. On success, Run warms SHA-256 and deflate, clears the dumpable
 * flag and applies the process policy. It then runs the action through RunParser with the Facts
 * that Verify gathered.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Linux;

/// <summary>Enforced guest-only confinement for the private Linux worker.</summary>
internal static partial class LinuxArchiveGuestIsolation
{
    /// <summary>
    /// These constants are prctl options, a resource id and fixed profile values that Verify
    /// compares against exactly; the descriptor, fcntl and statx values are used only by
    /// VerifyDescriptors.
    /// </summary>
    private const int PrGetParentDeathSignal = 2;
    private const int PrSetDumpable = 4;
    private const int PrGetNoNewPrivileges = 39;
    private const int ExpectedParentDeathSignal = 9;
    private const int RlimitCpu = 0;
    private const ulong CpuLimitSeconds = 30;
    private const int MaximumInspectedGuestProcesses = 4096;
    private const int MaximumRuntimeFiles = 4096;
    private const long MaximumRuntimeBytes = 256L * 1024 * 1024;
    private const ulong TmpfsMagic = 0x01021994;
    private const ulong RamFileSystemMagic = 0x858458F6;
    private const string CgroupPath = "/sys/fs/cgroup/lantezo";
    private const string WorkerRoot = "/worker";
    private const int FGetFd = 1;
    private const int FGetFl = 3;
    private const int FdCloseOnExec = 1;
    private const int BadDescriptorError = 9;
    private const long StatxSyscall = 291;
    private const int AtEmptyPath = 0x1000;
    private const int StatxType = 1;
    private const int FileTypeMask = 0xF000;
    private const int CharacterDeviceType = 0x2000;
    private const int AccessModeMask = 3;

    /// <summary>
    /// Carries what Verify measured to the action: the uid (1000 on success), MemTotal in KiB, and
    /// the root file system magic (one of the two RAM types).
    /// </summary>
    internal readonly record struct Facts(uint Uid, long PhysicalKiB, ulong RootFileSystem);

    /// <summary>
    /// Mirrors the two unsigned 64-bit fields that getrlimit fills, soft limit then hard limit, so
    /// the field order must stay as written.
    /// </summary>
    private struct Limit
    {
        internal ulong Current;
        internal ulong Maximum;
    }

    [LibraryImport("libc", EntryPoint = "getppid")]
    private static partial int GetParentPid();

    [LibraryImport("libc", EntryPoint = "getrlimit", SetLastError = true)]
    private static unsafe partial int GetRlimit(int resource, Limit* value);

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, int argument);

    /// <summary>
    /// Verify runs before any warm-up or policy step, so a failed check throws before the action
    /// can be reached; the closure captures the verified Facts.
    /// </summary>
    internal static int Run(Func<Facts, int> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Facts facts = Verify();

        // SHA-256 and deflate generate runtime-private expansion tables.  Warm each service the worker can later use.
        _ = SHA256.HashData([]);
        using (MemoryStream probe = new())
        using (DeflateStream deflate = new(probe, CompressionLevel.Fastest, leaveOpen: true))
            deflate.WriteByte(0);
        // Zero for the dumpable setting turns it off; any nonzero prctl return aborts the run.
        if (LinuxArchiveProcessPolicy.Prctl(PrSetDumpable, 0, 0, 0, 0) != 0)
            throw Unavailable("The guest could not refuse tracing.");
        LinuxArchiveProcessPolicy.Apply(readOnlyPaths: true, privateGuestThreads: true);
        return LinuxArchiveIsolation.RunParser(() => action(facts));
    }

    private static unsafe Facts Verify()
    {
        if (!OperatingSystem.IsLinux() || System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            throw Unavailable("This guest bootstrap requires the qualified ARM64 Linux image.");
        uint uid = LinuxArchiveNative.RequireOrdinaryIdentity();
        // The no-new-privileges query must return 1, meaning the flag is already set; the parent
        // must be pid 1.
        if (uid != 1000 || GetParentPid() != 1 || LinuxArchiveProcessPolicy.Prctl(PrGetNoNewPrivileges, 0, 0, 0, 0) != 1)
            throw Unavailable("The guest's identity, parent or privilege state differs from its startup contract.");
        string[] status = LinuxArchiveNative.ReadPath("/proc/self/status", 64 * 1024).Split('\n');
        // The Groups line must be empty after its label, and every Gid value (real, effective,
        // saved, filesystem) must be 1000. Single throws its own exception if a line is missing or
        // repeated.
        if (status.Single(line => line.StartsWith("Groups:", StringComparison.Ordinal)).Trim() != "Groups:" ||
            status.Single(line => line.StartsWith("Gid:", StringComparison.Ordinal)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1).Any(value => value != "1000"))
            throw Unavailable("The guest retained unexpected group authority.");
        // Each capability set must print as sixteen zeros, an empty set.
        foreach (string capability in new[] { "CapInh:", "CapPrm:", "CapEff:", "CapAmb:" })
        {
            string line = status.Single(line => line.StartsWith(capability, StringComparison.Ordinal));
            if (line[capability.Length..].Trim() != "0000000000000000")
                throw Unavailable("The guest retained unexpected capability authority.");
        }
        // Every numeric /proc entry except pid 1 and this process counts toward a bound of 4096.
        // Each one must be a kernel thread with root ids; an entry that vanishes before its status
        // is read is skipped.
        int inspected = 0;
        foreach (string path in Directory.EnumerateDirectories("/proc"))
        {
            if (int.TryParse(Path.GetFileName(path), NumberStyles.None, CultureInfo.InvariantCulture, out int process) && process != 1 && process != Environment.ProcessId)
            {
                if (++inspected > MaximumInspectedGuestProcesses)
                    throw Unavailable("The private guest process inventory exceeds its bound.");
                string[] processStatus;
                try { processStatus = LinuxArchiveNative.ReadPath(path + "/status", 16 * 1024).Split('\n'); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if (!processStatus.Contains("Kthread:\t1", StringComparer.Ordinal) || !HasRootIdentity(processStatus))
                    throw Unavailable("The private guest contains an unexpected userspace process.");
            }
        }
        // Pid 1 must have root ids and must not be a kernel thread.
        string[] supervisorStatus = LinuxArchiveNative.ReadPath("/proc/1/status", 64 * 1024).Split('\n');
        if (!HasRootIdentity(supervisorStatus) || !supervisorStatus.Contains("Kthread:\t0", StringComparer.Ordinal))
            throw Unavailable("The private guest supervisor changed identity.");
        int parentDeathSignal = 0;
        Limit limit = default;
        // prctl writes the parent-death signal through the pointer, and it must equal
        // ExpectedParentDeathSignal; the soft and hard CPU limits must both be exactly 30 seconds.
        if (LinuxArchiveProcessPolicy.Prctl(PrGetParentDeathSignal, (nint)(&parentDeathSignal), 0, 0, 0) != 0 || parentDeathSignal != ExpectedParentDeathSignal ||
            GetRlimit(RlimitCpu, &limit) != 0 || limit.Current != CpuLimitSeconds || limit.Maximum != CpuLimitSeconds)
            throw Unavailable("The guest's actual lifetime/CPU controls are unavailable.");
        // Each variable must be one of the two approved name/value pairs, and any other entry
        // fails; an empty environment passes.
        foreach (System.Collections.DictionaryEntry item in Environment.GetEnvironmentVariables())
        {
            (string? key, string? value) = (item.Key as string, item.Value as string);
            if (!((key == "DOTNET_EnableDiagnostics" && value == "0") ||
                (key == "DOTNET_SYSTEM_GLOBALIZATION_INVARIANT" && value == "1")))
                throw Unavailable("The guest environment contains an unapproved runtime override.");
        }

        // For example, "MemTotal:  800000 kB" splits into three parts and passes. 524288 fails
        // because the lower bound is exclusive, while 1048576 passes. First throws if the line is
        // absent.
        string[] memory = LinuxArchiveNative.ReadPath("/proc/meminfo", 64 * 1024)
            .Split('\n').First(line => line.StartsWith("MemTotal:", StringComparison.Ordinal)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (memory.Length != 3 || memory[2] != "kB" || !long.TryParse(memory[1], NumberStyles.None, CultureInfo.InvariantCulture, out long physicalKiB) ||
            physicalKiB <= 524_288 || physicalKiB > 1_048_576)
            throw Unavailable("The guest physical memory does not match its fixed profile.");

        string cgroup = LinuxArchiveNative.ReadPath("/proc/self/cgroup", 4096);
        // Exactly one cgroup v2 line naming /lantezo; any additional hierarchy line fails.
        if (cgroup != "0::/lantezo\n")
            throw Unavailable("The guest has no exact controller membership.");
        // Each control file is opened relative to this directory handle and must be owned by root
        // and not externally writable; its content is read by name and must match exactly,
        // trailing newline included. cgroup.procs must list only this process.
        using (SafeFileHandle cgroupDirectory = LinuxArchiveNative.OpenDirectory(CgroupPath))
        {
            LinuxArchiveNative.RequireCgroupFileSystem(cgroupDirectory);
            RequireRootOwner(UnixFiles.Stat(cgroupDirectory), "controller");
            foreach ((string name, string expected) in new[]
            {
                ("memory.max", "1073741824\n"), ("memory.swap.max", "0\n"), ("pids.max", "128\n"),
                ("cgroup.procs", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n")
            })
            {
                using SafeFileHandle file = LinuxArchiveNative.OpenAt(cgroupDirectory, name, write: false, directory: false);
                RequireRootOwner(UnixFiles.Stat(file), name);
                if (LinuxArchiveNative.ReadAt(cgroupDirectory, name, 4096) != expected)
                    throw Unavailable("A guest controller differs from its fixed profile.");
            }
        }

        // Held for the rest of Verify and disposed in the finally block, so every throw below
        // still releases it.
        SafeFileHandle rootHandle = LinuxArchiveNative.OpenDirectory("/");
        try
        {
            ulong rootFileSystem = LinuxArchiveNative.FileSystemMagic(rootHandle);
            if (rootFileSystem is not (TmpfsMagic or RamFileSystemMagic))
                throw Unavailable("The guest root must be the private RAM image.");
            RequireRootOwner(UnixFiles.Stat(rootHandle), "root");
            string executable = Environment.ProcessPath ?? throw Unavailable("The guest executable is unavailable.");
            // The executable must resolve to itself and sit directly in /worker; for example,
            // /worker/sub/app fails the directory test.
            if (!executable.StartsWith("/worker/", StringComparison.Ordinal) ||
                UnixFiles.RealPath(executable) != executable ||
                Path.GetDirectoryName(executable) != WorkerRoot)
                throw Unavailable("The guest runtime is not in its private image.");

            // Only the top-level entries of /worker are inventoried. Each must be a regular,
            // non-link, root-owned file. Comparing each size with the remaining budget
            // (MaximumRuntimeBytes - bytes) keeps the total at 256 MiB or less without the
            // addition overflowing.
            long bytes = 0;
            int runtimeFiles = 0;
            foreach (string file in Directory.EnumerateFileSystemEntries(WorkerRoot))
            {
                // This count is a runtime-private resource bound, not limited host archive input.
                if (++runtimeFiles > MaximumRuntimeFiles ||
                    UnixFiles.Stat(file, followLinks: false) is not { IsRegular: true, IsLink: false } item || item.Size < 0 ||
                    item.Size > MaximumRuntimeBytes - bytes)
                    throw Unavailable("The guest runtime asset inventory is invalid.");
                RequireRootOwner(item, "runtime file");
                bytes += item.Size;
            }
            if (runtimeFiles == 0)
                throw Unavailable("The guest runtime asset inventory is empty.");
            using (SafeFileHandle runtime = LinuxArchiveNative.OpenDirectory(WorkerRoot))
                RequireRootOwner(UnixFiles.Stat(runtime), "runtime directory");

            // Descriptors are checked last, after every file and directory handle opened above has
            // been disposed, except the root handle.
            VerifyDescriptors();
            return new Facts(uid, physicalKiB, rootFileSystem);
        }
        finally { rootHandle?.Dispose(); }
    }

    /// <summary>
    /// Throws on a missing stat, a non-root owner, a link, or a mode with the group-write (0x10) or
    /// other-write (0x02) bit set; context names the object in the message.
    /// </summary>
    private static void RequireRootOwner(UnixStat? value, string context)
    {
        if (value is not { Owner: 0, IsLink: false } item || (item.Mode & 0x12) != 0)
            throw Unavailable("The guest " + context + " ownership/mode is unavailable or externally writable.");
    }

    /// <summary>
    /// Returns false rather than throwing when a Uid or Gid line is missing or does not have
    /// exactly five fields; SingleOrDefault still throws on a repeated line.
    /// </summary>
    private static bool HasRootIdentity(string[] status)
    {
        foreach (string field in new[] { "Uid:", "Gid:" })
        {
            string? value = status.SingleOrDefault(line => line.StartsWith(field, StringComparison.Ordinal));
            string[]? parts = value?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Linux reports real, effective, saved, and filesystem IDs.  Every one must remain kernel/root.
            if (parts is not { Length: 5 } || parts.Skip(1).Any(value => value != "0"))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Requires every descriptor above 3 to be close-on-exec. Descriptors 0 to 3 must be character
    /// devices with fixed device numbers, and descriptor 3 must be read-only.
    /// </summary>
    private static unsafe void VerifyDescriptors()
    {
        foreach (string entry in Directory.GetFileSystemEntries("/proc/self/fd"))
        {
            // Any non-numeric name in the fd listing fails the whole inventory.
            if (!int.TryParse(Path.GetFileName(entry), out int descriptor))
                throw Unavailable("Invalid guest descriptor inventory.");
            int flags = Fcntl(descriptor, FGetFd, 0);
            if (flags < 0)
            {
                // A descriptor that closed after the listing (such as the listing's own) is gone, not inherited.
                if (Marshal.GetLastPInvokeError() != BadDescriptorError)
                    throw Unavailable("Guest descriptor flags are unavailable.");
            }
            else if (descriptor > 3 && (flags & FdCloseOnExec) == 0)
                throw Unavailable("The guest inherited an unapproved descriptor.");
        }

        // Holds a struct statx, which is 256 bytes; the empty C string together with AT_EMPTY_PATH
        // makes statx describe the descriptor itself rather than a path.
        byte* statx = stackalloc byte[256];
        byte* emptyPath = stackalloc byte[1];
        *emptyPath = 0;
        for (int descriptor = 0; descriptor < 4; descriptor++)
        {
            // Offset 28 is stx_mode in the statx layout; masking with FileTypeMask leaves the file
            // type bits.
            if (LinuxArchiveNative.Syscall(StatxSyscall, descriptor, (nint)emptyPath, AtEmptyPath, StatxType, (nint)statx, 0) != 0 ||
                (*(ushort*)(statx + 28) & FileTypeMask) != CharacterDeviceType)
                throw Unavailable("Guest standard/control streams are not character devices.");
            // Offsets 128 and 132 hold stx_rdev_major and stx_rdev_minor, the device numbers of a
            // character device.
            uint major = *(uint*)(statx + 128);
            uint minor = *(uint*)(statx + 132);
            // Descriptor 2 is the console; the others are the fixed hypervisor console channels.
            if (!(descriptor == 2 ? major == 5 && minor == 1 : major == 229 && minor == (descriptor == 3 ? 2u : 1u)))
                throw Unavailable("The guest stream device identity differs from its fixed grant.");
        }

        // Access mode 0 is read-only. If fcntl fails it returns -1, whose low two bits are 3, so a
        // failure is rejected here too.
        if ((Fcntl(3, FGetFl, 0) & AccessModeMask) != 0)
            throw Unavailable("The guest control grant must be read-only.");
    }

    /// <summary>
    /// Every check throws through this one helper, so callers see a single exception type for any
    /// failed check.
    /// </summary>
    private static ArchiveWriteException Unavailable(string message) => LinuxArchiveNative.Unavailable(message);
}
