/*
 * Confines a picture-decoding worker on Linux before it runs. StartInfo rewrites a helper launch
 * so the helper starts again with the sandbox marker, then the worker's executable and arguments.
 * In that process, Run applies the restrictions and then replaces itself with the worker through
 * execv. Apply runs its steps in a fixed order: inherited descriptors, no-new-privileges, a
 * Landlock ruleset granting reads only beneath the read roots, then the filter from
 * BuildPreExecFilter. Every refusal is an IOException, which Run turns into a PictureWorker.Fail
 * report, so Exec is reached only after every step of Apply has returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LanteZo.App.Services;

internal static partial class LinuxPictureSandbox
{
    /// <summary>
    /// Marker that StartInfo puts where the worker argument was. Run then reads the worker
    /// executable from args[1] and its arguments from args[2] onward.
    /// </summary>
    internal const string Argument = "--picture-sandbox";
    /// <summary>
    /// Landlock filesystem access bits. Those above bit 12 are added to a ruleset only when the
    /// kernel's reported ABI version defines them (see ApplyFileSystemPolicy).
    /// </summary>
    private const ulong Execute = 1UL;
    private const ulong ReadFile = 1UL << 2;
    private const ulong ReadDirectory = 1UL << 3;
    private const ulong Refer = 1UL << 13;
    private const ulong Truncate = 1UL << 14;
    private const ulong IoctlDevice = 1UL << 15;
    private const ulong ResolveUnix = 1UL << 16;
    /// <summary>
    /// Scope bits, set only when the kernel reports Landlock version 6 or later.
    /// </summary>
    private const ulong ScopeAbstractUnixSocket = 1UL << 0;
    private const ulong ScopeSignal = 1UL << 1;
    private const uint LandlockCreateRulesetVersion = 1U;
    private const int LandlockRulePathBeneath = 1;
    /// <summary>
    /// Flags combined for AddReadRule's open call. The descriptor exists only to anchor one rule
    /// and is closed right after the rule is added.
    /// </summary>
    private const int OpenPath = 2097152;
    private const int OpenCloseOnExec = 524288;

    /// <summary>
    /// Raw system-call entry. Every caller fills all six argument slots, using zero for the unused
    /// ones, and checks the result by sign or against zero depending on the call.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static partial long Syscall(
        long number,
        nint a,
        nint b,
        nint c,
        nint d,
        nint e,
        nint f);

    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    private static partial int Close(int descriptor);

    /// <summary>
    /// Returns only when the exec fails. SetLastError lets Run report the failure's error code
    /// through Marshal.GetLastPInvokeError.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "execv", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int Execv(string path, nint arguments);

    /// <summary>
    /// Keeps the helper arguments that come before the first "--picture-worker", and drops that
    /// argument and everything after it. It then appends the marker, the child executable and the
    /// child arguments. Example: helper arguments ["app.dll", "--picture-worker", "x"] with child
    /// "/w" and ["a"] become ["app.dll", "--picture-sandbox", "/w", "a"].
    /// </summary>
    internal static ProcessStartInfo StartInfo(
        string helperExecutable,
        IReadOnlyList<string> helperArguments,
        string childExecutable,
        IReadOnlyList<string> childArguments)
    {
        int split = -1;
        for (int index = 0; index < helperArguments.Count; index++)
        {
            if (helperArguments[index] == "--picture-worker")
            {
                split = index;
                break;
            }
        }
        // A launch without the worker argument cannot be split, so it is rejected rather than
        // started unsandboxed.
        if (split < 0)
            throw new InvalidOperationException("The picture-worker launch has no worker argument.");
        var startInfo = new ProcessStartInfo(helperExecutable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        for (int index = 0; index < split; index++)
            startInfo.ArgumentList.Add(helperArguments[index]);
        startInfo.ArgumentList.Add(Argument);
        startInfo.ArgumentList.Add(childExecutable);
        foreach (string argument in childArguments)
            startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    /// <summary>
    /// A successful Exec replaces the process image, so this method returns only on failure.
    /// Reaching the throw after Exec means execv returned. Output is opened before the try so the
    /// failure report can still be written, and only IO, access and platform exceptions are
    /// converted into that report.
    /// </summary>
    internal static int Run(string[] args)
    {
        using Stream output = Console.OpenStandardOutput();
        try
        {
            // Rejects non-Linux hosts and a missing or empty worker path before any restriction is
            // applied.
            if (!OperatingSystem.IsLinux() || args.Length < 2 || string.IsNullOrEmpty(args[1]))
                throw new IOException("The Linux picture sandbox received an invalid worker command.");
            Apply();
            Exec(args[1], args.AsSpan(2));
            throw new IOException(
                $"The Linux picture sandbox could not start its worker ({Marshal.GetLastPInvokeError()}).");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return PictureWorker.Fail(output, exception.Message);
        }
    }

    /// <summary>
    /// No-new-privileges is set before Landlock enforcement and before the filter, because the
    /// kernel requires it for both when the process is unprivileged. The filter takes the current
    /// process id, and execv keeps that id, so the id still names the worker after the exec.
    /// </summary>
    private static void Apply()
    {
        var architecture = LinuxPictureProcessPolicy.ForArchitecture(RuntimeInformation.ProcessArchitecture);
        CloseInheritedOnExec(architecture);
        LinuxPictureProcessPolicy.SetNoNewPrivileges("filesystem and network access");
        ApplyFileSystemPolicy();
        LinuxPictureProcessPolicy.ApplyFilter(
            architecture,
            BuildPreExecFilter(architecture, (uint)Environment.ProcessId),
            false,
            "The picture decoder could not restrict network access and file metadata changes.");
    }

    private static void CloseInheritedOnExec(LinuxPictureProcessPolicy.Abi abi)
    {
        // The syscall number used for the per-descriptor call depends on whether the audit
        // architecture equals the constant that BuildPreExecFilter also tests.
        int fcntl = abi.AuditArchitecture == 0xC000003Eu ? 72 : 25;
        // First tries one call covering descriptors 3 through uint.MaxValue. Only if that call
        // returns nonzero does the loop walk /proc/self/fd, skipping non-numeric names and the
        // standard streams 0 to 2.
        if (Syscall(436, 3, unchecked((nint)uint.MaxValue), 4, 0, 0, 0) != 0)
        {
            foreach (string entry in Directory.GetFileSystemEntries("/proc/self/fd"))
            {
                if (!int.TryParse(Path.GetFileName(entry), out int descriptor) || descriptor <= 2)
                    continue;
                // The result is ignored, so a descriptor that disappears between the listing and
                // this call does not stop the loop.
                Syscall(fcntl, descriptor, 2, 1, 0, 0, 0);
            }
        }
        // The pipe named by LANTEZO_PICTURE_PARENT_PIPE gets the same call with 0 where the loop
        // passes 1, reversing what was set for it above. NumberStyles.None rejects signs and
        // whitespace, and values 0 to 2 are ignored.
        if (int.TryParse(
                Environment.GetEnvironmentVariable("LANTEZO_PICTURE_PARENT_PIPE"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int parentPipe)
            && parentPipe > 2)
        {
            Syscall(fcntl, parentPipe, 2, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Asks the kernel for its Landlock ABI version and builds a ruleset that handles only the
    /// rights that version defines. It adds a read rule for each root, then enforces the ruleset on
    /// this process. Example for version 4: handled is 8191 | Refer | Truncate, network handling is
    /// 3 and no scopes are set. A handled right that no rule grants is denied everywhere, so
    /// anything beyond the read rights below the roots is refused.
    /// </summary>
    private static unsafe void ApplyFileSystemPolicy()
    {
        long version = Syscall(444, 0, 0, (nint)LandlockCreateRulesetVersion, 0, 0, 0);
        if (version < 1)
            Refuse("The picture decoder requires an enabled Landlock filesystem policy.");
        int supportedVersion = checked((int)version);
        // A ruleset accepting access types the running kernel does not know refuses to be
        // enforced at all, so every right is admitted only when that kernel defines it.
        ulong handled = 8191UL;
        if (supportedVersion >= 2) handled |= Refer;
        if (supportedVersion >= 3) handled |= Truncate;
        if (supportedVersion >= 5) handled |= IoctlDevice;
        if (supportedVersion >= 9) handled |= ResolveUnix;
        // The network and scope fields stay 0 below versions 4 and 6, for the same reason the
        // existing comment gives for filesystem rights.
        var attributes = new RulesetAttributes
        {
            HandledAccessFileSystem = handled,
            HandledAccessNetwork = supportedVersion >= 10
                ? 15UL
                : supportedVersion >= 4 ? 3UL : 0,
            Scoped = supportedVersion >= 6 ? ScopeAbstractUnixSocket | ScopeSignal : 0
        };
        // Passes the struct's address and its size. The field order of RulesetAttributes must
        // therefore not change.
        long created = Syscall(444, (nint)(&attributes), sizeof(RulesetAttributes), 0, 0, 0, 0);
        if (created < 0)
            Refuse("The picture decoder could not create its Landlock ruleset.");
        // The ruleset descriptor is closed in finally whether or not enforcement succeeded,
        // because enforcement binds the rules to the process, not to the descriptor.
        int ruleset = checked((int)created);
        try
        {
            foreach (string root in ReadRoots())
                AddReadRule(ruleset, handled, root);
            if (Syscall(446, ruleset, 0, 0, 0, 0, 0) != 0)
                Refuse("The picture decoder could not enforce its Landlock ruleset.");
        }
        finally
        {
            Close(ruleset);
        }
    }

    /// <summary>
    /// The HashSet removes duplicates, for example the assembly directory when RuntimeRoot returns
    /// it for a single-file bundle. The filter then drops paths absent on this host, so AddReadRule
    /// receives only existing entries. RuntimeRoot is evaluated here and throws IOException when no
    /// root can be verified.
    /// </summary>
    private static IEnumerable<string> ReadRoots() =>
        new HashSet<string>(StringComparer.Ordinal)
        {
            Path.GetDirectoryName(typeof(PictureWorker).Assembly.Location)!,
            RuntimeRoot(),
            "/usr",
            "/lib",
            "/lib64",
            "/proc/self",
            "/sys/devices/system/cpu",
            "/sys/fs/cgroup",
            "/dev/null",
            "/dev/urandom",
            "/dev/random",
            "/etc/ld.so.cache",
            "/etc/localtime",
            "/etc/fonts",
            "/var/cache/fontconfig"
        }.Where(path =>
            path != null
            && !string.IsNullOrWhiteSpace(path)
            && (File.Exists(path) || Directory.Exists(path)));

    internal static string RuntimeRoot()
    {
        var directory = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory());
        string assemblyDirectory = Path.GetDirectoryName(typeof(PictureWorker).Assembly.Location)!;

        // The single-file bundle unpacks the runtime inside its own directory, beside
        // the decode assemblies, so that location is the one that holds the files the
        // worker will actually read. A framework-dependent runtime never sits there and
        // keeps resolving to the shared directory the loader reports.
        if (File.Exists(Path.Combine(assemblyDirectory, "libcoreclr.so")))
            return assemblyDirectory;

        // Example: a runtime directory /opt/dn/shared/Microsoft.NETCore.App/v returns /opt/dn, but
        // only if /opt/dn/dotnet exists.
        if (directory.Parent is { Name: "Microsoft.NETCore.App" } framework
            && framework.Parent is { Name: "shared" } frameworks
            && frameworks.Parent is { } dotnetRoot
            && File.Exists(Path.Combine(dotnetRoot.FullName, "dotnet")))
            return dotnetRoot.FullName;
        // A self-contained runtime deployed by xcopy keeps its files beside the app
        // host instead of inside a `shared` tree, so the parent walk above fails. The
        // runtime directory is itself the root that holds everything needed, provided
        // the coreclr native library is genuinely there rather than merely expected.
        if (File.Exists(Path.Combine(directory.FullName, "libcoreclr.so")))
            return directory.FullName;
        throw new IOException("The .NET runtime root for the picture sandbox could not be verified.");
    }

    /// <summary>
    /// Grants ReadFile and Execute to any path, plus ReadDirectory to directories. Each right is
    /// masked by handled, because the kernel rejects a rule that grants rights the ruleset does not
    /// handle.
    /// </summary>
    private static unsafe void AddReadRule(int ruleset, ulong handled, string path)
    {
        int descriptor = Open(path, OpenPath | OpenCloseOnExec);
        // A path that passed the existence filter but cannot be opened stops the whole sandbox
        // rather than being skipped.
        if (descriptor < 0)
            Refuse("The picture decoder could not admit a required runtime path (" + path + ").");
        try
        {
            ulong rights = (ReadFile | Execute) & handled;
            if (Directory.Exists(path))
                rights |= ReadDirectory & handled;
            var attributes = new PathBeneathAttributes
            {
                AllowedAccess = rights,
                ParentFileDescriptor = descriptor
            };
            if (Syscall(445, ruleset, LandlockRulePathBeneath, (nint)(&attributes), 0, 0, 0) != 0)
                Refuse("The picture decoder could not admit a required runtime path (" + path + ").");
        }
        finally
        {
            Close(descriptor);
        }
    }

    /// <summary>
    /// Builds a flat filter list in this order: a four-entry prologue that tests
    /// abi.AuditArchitecture; an x32 pair when RejectX32 is set; one pair for each listed number,
    /// ending in 0x50001; and a seven-entry block for each of four further numbers that also tests
    /// against self and against 0. A closing 0x7FFF0000 entry ends the list.
    /// </summary>
    internal static LinuxPictureProcessPolicy.Filter[] BuildPreExecFilter(
        LinuxPictureProcessPolicy.Abi abi,
        uint self)
    {
        var filters = new List<LinuxPictureProcessPolicy.Filter>
        {
            new(32, 0, 0, 4),
            new(21, 1, 0, abi.AuditArchitecture),
            new(6, 0, 0, 0x80000000u),
            new(32, 0, 0, 0)
        };
        if (abi.RejectX32)
        {
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                69,
                0,
                1,
                0x40000000u));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                6,
                0,
                0,
                0x50001u));
        }

        // The same constant as in CloseInheritedOnExec selects the tables. Every table has one
        // list for that architecture and one for all others, and the two must be edited together.
        bool x64 = abi.AuditArchitecture == 0xC000003Eu;
        uint[] networkSockets = x64
            ? new uint[]
            {
                41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 288, 299, 307
            }
            : new uint[] { 198, 199, 200, 201, 202, 203, 204, 205, 206, 207, 208, 209, 210, 211, 212, 242, 243, 269 };
        // The only table shared by both architectures.
        uint[] ioUring = new uint[] { 425, 426, 427 };
        uint[] selfPrivilegeAndState = x64
            ? new uint[]
            {
                76, 90, 91, 92, 93, 94, 132, 188, 189, 190, 197, 198, 199, 235, 260, 261, 268,
                280, 452, 463, 466, 469
            }
            : new uint[] { 45, 52, 53, 54, 55, 5, 6, 7, 14, 15, 16, 88, 452, 463, 466, 469 };
        uint[] filesystemNames = x64
            ? new uint[] { 29, 30, 31, 64, 65, 66, 67, 68, 69, 70, 71, 220, 200, 424, 434, 438 }
            : new uint[] { 186, 187, 188, 189, 190, 191, 192, 193, 194, 195, 196, 197, 130, 424, 434, 438 };
        foreach (uint number in networkSockets
            .Concat(ioUring)
            .Concat(selfPrivilegeAndState)
            .Concat(filesystemNames))
        {
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                21,
                0,
                1,
                number));
            filters.Add(new LinuxPictureProcessPolicy.Filter(6, 0, 0, 0x50001u));
        }

        // These four numbers are not rejected outright. Their blocks compare against self, the
        // process id passed in, and against 0, and they carry both the 0x7FFF0000 and 0x50001
        // values.
        foreach (uint number in x64 ? new uint[] { 62, 234, 129, 297 } : new uint[] { 129, 131, 138, 240 })
        {
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                21,
                0,
                6,
                number));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                32,
                0,
                0,
                16));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                21,
                0,
                3,
                self));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                32,
                0,
                0,
                20));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                21,
                0,
                1,
                0));
            filters.Add(new LinuxPictureProcessPolicy.Filter(
                6,
                0,
                0,
                0x7FFF0000u));
            filters.Add(new LinuxPictureProcessPolicy.Filter(6, 0, 0, 0x50001u));
        }
        // Appended last, so any number not caught by an earlier entry reaches this one.
        filters.Add(new LinuxPictureProcessPolicy.Filter(
            6,
            0,
            0,
            0x7FFF0000u));
        return filters.ToArray();
    }

    /// <summary>
    /// The argv array holds the executable as argv[0], then one slot per argument, and a last slot
    /// left 0 as the terminating null pointer execv requires. fixed pins the array during the call.
    /// The finally runs only if execv returns, and it skips slots that are still 0.
    /// </summary>
    private static unsafe void Exec(string executable, ReadOnlySpan<string> arguments)
    {
        var pointers = new nint[arguments.Length + 2];
        try
        {
            pointers[0] = Marshal.StringToCoTaskMemUTF8(executable);
            for (int index = 0; index < arguments.Length; index++)
                pointers[index + 1] = Marshal.StringToCoTaskMemUTF8(arguments[index]);
            fixed (nint* argv = pointers)
                Execv(executable, (nint)argv);
        }
        finally
        {
            foreach (nint pointer in pointers)
            {
                if (pointer != 0)
                    Marshal.FreeCoTaskMem(pointer);
            }
        }
    }

    /// <summary>
    /// Every policy failure is raised as IOException, so Run's exception filter catches it.
    /// </summary>
    private static void Refuse(string reason) => throw new IOException(reason);

    /// <summary>
    /// Laid out sequentially to match the kernel's ruleset attribute struct, whose size is taken
    /// from sizeof at creation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RulesetAttributes
    {
        public ulong HandledAccessFileSystem;
        public ulong HandledAccessNetwork;
        public ulong Scoped;
    }

    /// <summary>
    /// Rule payload passed by address in AddReadRule. The descriptor it holds must stay open until
    /// that call returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathBeneathAttributes
    {
        public ulong AllowedAccess;
        public int ParentFileDescriptor;
    }
}
