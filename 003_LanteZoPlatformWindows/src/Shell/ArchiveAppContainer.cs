/*
 * Starts archive workers as child processes confined to one named AppContainer profile and a job,
 * and manages their lifetime. Before a start, it makes sure the container identity can read every
 * runtime file listed in the worker's deps.json manifest. For a portable folder the user owns, it
 * does this by adding non-inheriting traverse and read grants. Profile creation, grants and write
 * denial run while a named mutex is held (ProfileSetup), and each opened Profile frees its SID on
 * disposal. Once started, stderr is drained in the background. Disposal kills the child, waits for
 * it to exit, keeps a snapshot of its exit code and CPU time for the properties, and only then
 * releases the native process.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LanteZo.Core.Archives;
using LanteZo.Core.Diagnostics;
using LanteZo.Recovery;
using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows.Shell;

/// <summary>A one-shot AppContainer worker with disposable container state.</summary>
public sealed partial class ArchiveAppContainer : IArchiveWorkerProcess, IAsyncDisposable
{
    /// <summary>
    /// Name used to create the AppContainer profile and derive its SID, and as the last segment of
    /// the expected profile folder under LocalApplicationData\Packages.
    /// </summary>
    private const string ProfileName = "LanteZo.ArchiveWriter.v1";
    /// <summary>
    /// A folder holding a file with this name, or "LanteZo.portable", is treated by PortableOwned
    /// as a portable copy that may be provisioned.
    /// </summary>
    public const string TerminalWorkerMarker = "LanteZo.terminal-worker";
    /// <summary>
    /// Folder rights granted to the container identity: traverse and read attributes only. They do
    /// not include listing the folder's contents.
    /// </summary>
    private const FileSystemRights FolderRights =
        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.Synchronize;
    /// <summary>
    /// Generic access bits are kept as ints so they can be masked against (int)FileSystemRights in
    /// Grants. GenericRead is the top bit, so it needs the unchecked cast and becomes negative.
    /// </summary>
    private const int GenericRead = unchecked((int)0x80000000);
    private const int GenericExecute = 0x20000000;
    private const int GenericAll = 0x10000000;
    /// <summary>
    /// Remembers executable paths that passed ReadableNow. Only successes are stored, so a failed
    /// check is repeated on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> readableRuntimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The well-known all-restricted-application-packages SID. ReadableNow accepts an allow grant
    /// to it as equivalent to a grant to the container SID.
    /// </summary>
    private static readonly SecurityIdentifier RestrictedPackages = new("S-1-15-2-2");
    /// <summary>
    /// Computed runtime file lists, keyed by full folder path plus image name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> inventories =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly RestrictedProcess _process;
    private readonly Task<string> _errorDrain;
    private readonly object _lifetimeGate = new();
    /// <summary>
    /// Holds the single StopAndReapAsync task, so every DisposeAsync call shares one stop sequence.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Set once the native process is disposed; from then on the properties read _finalExitCode and
    /// _finalCpu instead of _process.
    /// </summary>
    private bool _fullyDisposed;
    private uint _finalExitCode;
    private TimeSpan _finalCpu;
    /// <summary>
    /// Stored as an int so DrainErrorAsync and readers on other threads can use Volatile.Read and
    /// Volatile.Write.
    /// </summary>
    private int _errorLimitExceeded;

    /// <summary>
    /// Releases the SIDs returned by CreateAppContainerProfile and
    /// DeriveAppContainerSidFromAppContainerName.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern IntPtr FreeSid(IntPtr sid);

    private ArchiveAppContainer(RestrictedProcess process)
    {
        _process = process;
        // Draining starts in the constructor, before any caller touches Output, so stderr is read
        // for the whole life of the child.
        _errorDrain = DrainErrorAsync();
    }

    public System.IO.Stream Input => _process.Input;
    public System.IO.Stream Output => _process.Output;
    public int ProcessId => _process.ProcessId;
    public bool HasExited
    {
        // After full disposal the process object is gone, so exited is reported as true. The lock
        // keeps this read from racing the disposal in StopAndReapAsync.
        get { lock (_lifetimeGate) return _fullyDisposed || _process.HasExited; }
    }
    public uint ExitCode
    {
        // After disposal this returns the snapshot taken in StopAndReapAsync.
        get { lock (_lifetimeGate) return _fullyDisposed ? _finalExitCode : _process.ExitCode; }
    }
    public TimeSpan TotalProcessorTime
    {
        get { lock (_lifetimeGate) return _fullyDisposed ? _finalCpu : _process.TotalProcessorTime; }
    }

    /// <summary>
    /// Becomes true only when DrainErrorAsync has read more than 64 KiB of stderr and killed the
    /// child.
    /// </summary>
    public bool ErrorLimitExceeded =>
        Volatile.Read(ref _errorLimitExceeded) != 0;

    /// <summary>
    /// The drain task itself. Awaiting it yields at most the first 8 KiB of stderr as UTF-8, once
    /// stderr closes or the limit is hit.
    /// </summary>
    internal Task<string> ErrorForQualification => _errorDrain;

    [LibraryImport("userenv.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int CreateAppContainerProfile(
        string name, string displayName, string description,
        nint capabilities, uint count, out nint sid);

    [LibraryImport("userenv.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DeriveAppContainerSidFromAppContainerName(
        string name, out nint sid);

    [LibraryImport("userenv.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int GetAppContainerFolderPath(string sid, out nint path);

    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint SetNamedSecurityInfoW(
        string objectName, int objectType, uint information,
        nint owner, nint group, nint dacl, nint sacl);

    /// <summary>
    /// Checks with no permitted notify privilege and discards the refusal text.
    /// </summary>
    public static bool IsCurrentProcessConfined() =>
        TryVerifyCurrentProcess(out _);

    /// <summary>Verifies the exact AppContainer identity and job boundary of the current worker.</summary>
    public static bool TryVerifyCurrentProcess(out string refusal, long? permittedNotifyPrivilege = null)
    {
        // The refusal is preset before each step so that a false return carries the message of the
        // step that failed. It is cleared only on success.
        refusal = "The archive worker's Windows boundary is unavailable.";
        if (!OperatingSystem.IsWindows()) return false;
        int result = DeriveAppContainerSidFromAppContainerName(ProfileName, out nint sid);
        // A failed derivation returns false with the first, generic message.
        if (result < 0 || sid == 0) return false;
        try
        {
            // IntPtr(-1) is the Windows pseudo-handle for the current process, so the token
            // checked is this process's own. The verifier may overwrite refusal with a more
            // specific message.
            if (!RestrictedProcess.VerifyArchiveContainerToken(
                    new IntPtr(-1), sid, out refusal, permittedNotifyPrivilege)) return false;
            refusal = "The archive worker's immediate job limits could not be verified.";
            if (!RestrictedProcess.VerifyCurrentArchiveJob()) return false;
            refusal = "";
            return true;
        }
        finally { FreeSid(sid); }
    }

    /// <summary>Starts the disposable assessment worker in its deleted AppContainer boundary.</summary>
    public static ArchiveAppContainer StartAssessment(
        string executable, Guid nonce, TimeSpan cpuLimit, ushort protocolVersion = 1) =>
        StartContract(executable, nonce, cpuLimit, RoleArgument("--archive-worker", protocolVersion));

    /// <summary>Starts the independent read-only verification worker in its own profile and job.</summary>
    public static ArchiveAppContainer StartVerification(
        string executable, Guid nonce, TimeSpan cpuLimit, ushort protocolVersion = 1) =>
        StartContract(executable, nonce, cpuLimit,
            RoleArgument("--archive-verify-worker", protocolVersion));

    /// <summary>Starts the nonmutating AppContainer transform session in its own deleted boundary.</summary>
    public static ArchiveAppContainer StartTransform(
        string executable, Guid nonce, TimeSpan cpuLimit, ushort protocolVersion = 1) =>
        StartContract(executable, nonce, cpuLimit,
            RoleArgument("--archive-transform-worker", protocolVersion));

    /// <summary>
    /// Maps the protocol version to a role switch: version 1 keeps the bare role, and version 2
    /// appends "-v2", e.g. "--archive-worker-v2". Any other version throws before anything is
    /// started.
    /// </summary>
    private static string RoleArgument(string role, ushort version) => version switch
    {
        1 => role,
        2 => role + "-v2",
        _ => throw new ArgumentOutOfRangeException(nameof(version)),
    };

    /// <summary>
    /// Builds the command line "role nonce notify". For example, a notify privilege of 0x1F becomes
    /// "000000000000001F": the nonce is written in hyphenated D form and the privilege as 16
    /// uppercase hex digits.
    /// </summary>
    private static ArchiveAppContainer StartContract(
        string executable, Guid nonce, TimeSpan cpuLimit, string roleArgument)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // An empty nonce is refused, so every worker command line carries a real task nonce.
        if (nonce == Guid.Empty)
            throw new ArgumentException("A task nonce is required.", nameof(nonce));
        // Read access is settled first, because an unreadable runtime would leave the confined
        // child unable to load.
        EnsureRuntimeReadAccess(executable);
        string notifyCapabilityHex = RestrictedProcess.NotifyPrivilege()!.Value
                                             .ToString("X16", CultureInfo.InvariantCulture);
        return Start(executable, $"{roleArgument} {nonce:D} {notifyCapabilityHex}", cpuLimit);
    }

    /// <summary>Starts the worker in one per-operation AppContainer and kill-only Job.</summary>
    public static ArchiveAppContainer Start(string executable, string arguments, TimeSpan cpuLimit)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The archive AppContainer requires Windows.");
        // The CPU allowance must be from 1 second to 2 hours inclusive; e.g. 500 ms or 3 hours
        // throws. A relative executable path is also refused.
        if (!Path.IsPathFullyQualified(executable) ||
            cpuLimit < TimeSpan.FromSeconds(1) || cpuLimit > TimeSpan.FromHours(2))
            throw new ArgumentException("A fixed worker executable and finite CPU allowance are required.");

        // The mutex and the profile SID stay held until this method returns, covering write denial
        // and the process start. Both are released afterwards by the using declarations.
        using var setup = new ProfileSetup();
        using Profile profile = Profile.Open();
        // Write denial is reapplied to the profile folder before every start.
        profile.DenyProfileWrites();
        // Memory is capped at 1L << 30 bytes (1 GiB). The CPU limit is passed in 100-nanosecond
        // ticks.
        return new ArchiveAppContainer(RestrictedProcess.Start(
            executable, arguments,
            hideWindow: true, memoryLimitBytes: 1L << 30, breakaway: false,
            container: profile.Sid, cpuLimitTicks: cpuLimit.Ticks, trustedInstaller: false));
    }

    /// <summary>Explains why the worker's confined identity cannot read the runtime next to <paramref name="executable"/>; null when it can.</summary>
    public static string? RuntimeAccessProblem(string executable)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string full = Path.GetFullPath(executable);
        string folder = Path.GetDirectoryName(full)!;
        // Without coreclr.dll beside the executable, the copy is not self-contained, and the
        // problem is reported before any ACL is read.
        if (!File.Exists(Path.Combine(folder, "coreclr.dll")))
            return "Archive writing needs the self-contained LanteZo (its installer or portable copy); "
                + "this framework-dependent copy cannot confine its archive workers.";
        // An owned portable folder counts as acceptable even if it is not readable yet, because
        // EnsureRuntimeReadAccess can provision it.
        if (RuntimeReadable(full) || PortableOwned(folder)) return null;
        return "The archive worker cannot read LanteZo's own files in " + folder
            + ". Install LanteZo, or run a portable copy from a folder you own.";
    }

    /// <summary>Ensures the confined worker identity can read the currently allowlisted runtime inventory, granting read only to an owned portable folder's closure; it withdraws nothing.</summary>
    public static void EnsureRuntimeReadAccess(string executable)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string full = Path.GetFullPath(executable);
        string folder = Path.GetDirectoryName(full)!;
        // Decides whether grants may be written here at all; only an owned portable folder is ever
        // provisioned.
        bool portable = PortableOwned(folder);
        // A portable folder whose worker grant still inherits to its contents is
        // reprovisioned with exact grants even if its runtime already reads.
        if (RuntimeReadable(full) && (!portable || !FolderGrantInherits(folder))) return;
        // A non-portable folder that is unreadable is only reported, never changed.
        if (!portable)
            throw new ArchiveWriteException(ArchiveWriteReason.Infrastructure,
                RuntimeAccessProblem(full)!);
        // The executable's own file name is passed as the image, so the grants cover that image's
        // manifest rather than the default LanteZo.exe.
        ProvisionRuntimeReadAccess(folder, Path.GetFileName(full));
        AppLog.Info("Granted LanteZo's archive worker identity read access to this portable copy's runtime files (not its Data folder or anything else beside them): "
            + AppLog.P(folder));
        // Rechecks after provisioning. If the runtime was already readable and cached, this
        // returns the cached true.
        if (!RuntimeReadable(full))
            throw new ArchiveWriteException(ArchiveWriteReason.Infrastructure,
                RuntimeAccessProblem(full)!);
    }

    /// <summary>
    /// Skips the cache so the ACLs are read as they stand now.
    /// </summary>
    internal static bool RuntimeReadableNow(string executable) =>
        ReadableNow(Path.GetFullPath(executable));

    /// <summary>
    /// The cache key is the path exactly as passed; the callers pass full paths.
    /// </summary>
    private static bool RuntimeReadable(string executable)
    {
        if (readableRuntimes.ContainsKey(executable)) return true;
        if (!ReadableNow(executable)) return false;
        readableRuntimes.TryAdd(executable, true);
        return true;
    }

    /// <summary>
    /// Two SID sets are built: any deny rule for the container SID, the restricted-packages SID,
    /// the current user or any of the user's groups fails the check, while only the first two count
    /// as allow grants. Every folder from the runtime root down to each file's parent needs
    /// traverse rights, and every inventory file needs ReadAndExecute. The listed exceptions,
    /// including a missing or malformed manifest, mean not readable.
    /// </summary>
    private static bool ReadableNow(string executable)
    {
        int initial = DeriveAppContainerSidFromAppContainerName(ProfileName, out nint sid);
        if (initial < 0 || sid == 0) return false;
        try
        {
            string folder = Path.GetDirectoryName(executable)!;
            var identities = new HashSet<SecurityIdentifier>(new SecurityIdentifier[] { new(sid), RestrictedPackages });
            using WindowsIdentity user = WindowsIdentity.GetCurrent();
            if (user.User is SecurityIdentifier principal) identities.Add(principal);
            foreach (IdentityReference reference in user.Groups ?? new IdentityReferenceCollection())
                if (reference is SecurityIdentifier group) identities.Add(group);
            var granted = new SecurityIdentifier[] { new(sid), RestrictedPackages };
            IReadOnlyList<string> inventory = RuntimeInventory(folder, Path.GetFileName(executable));
            // For example, an inventory entry "de\LanteZo.resources.dll" adds folder\de next to
            // the root folder itself.
            var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { folder };
            foreach (string file in inventory)
                for (string? part = Path.GetDirectoryName(file);
                     !string.IsNullOrEmpty(part);
                     part = Path.GetDirectoryName(part))
                    folders.Add(Path.Combine(folder, part));
            foreach (string value in folders)
                if (!Grants(new DirectoryInfo(value).GetAccessControl(AccessControlSections.Access), granted, identities,
                        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.Synchronize))
                    return false;
            foreach (string value in inventory)
                if (!Grants(new FileInfo(Path.Combine(folder, value)).GetAccessControl(AccessControlSections.Access), granted, identities,
                        FileSystemRights.ReadAndExecute))
                    return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or JsonException or KeyNotFoundException)
        {
            return false;
        }
        finally { FreeSid(sid); }
    }

    /// <summary>
    /// Inherit-only entries are skipped because they do not apply to this object. Inherited entries
    /// are included. A matching deny fails at once, wherever it appears in the list. An allow
    /// counts only for a granted SID carrying every needed bit, GenericAll, or both GenericRead and
    /// GenericExecute. For example, an allow holding only ReadData is not enough for
    /// ReadAndExecute.
    /// </summary>
    private static bool Grants(FileSystemSecurity security, SecurityIdentifier[] granted,
        HashSet<SecurityIdentifier> identities, FileSystemRights needed)
    {
        bool allowed = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            true, true, typeof(SecurityIdentifier)))
        {
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            if (rule.IdentityReference is not SecurityIdentifier identity) continue;
            int value = (int)rule.FileSystemRights;
            if (rule.AccessControlType == AccessControlType.Deny)
            {
                // A deny overlapping any needed bit or any generic read, execute or all bit is
                // enough to fail, even if it removes only part of the access.
                if (identities.Contains(identity) && (value & ((int)needed |
                        GenericRead | GenericExecute | GenericAll)) != 0)
                    return false;
                continue;
            }
            if (Array.IndexOf(granted, identity) >= 0 &&
                ((value & (int)needed) == (int)needed ||
                 (value & GenericAll) != 0 ||
                 (value & (GenericRead | GenericExecute)) == (GenericRead | GenericExecute)))
                allowed = true;
        }
        return allowed;
    }

    /// <summary>True when the confined worker identity's runtime-folder grant is inherited to
    /// its contents (OI|CI).</summary>
    private static bool FolderGrantInherits(string folder)
    {
        int initial = DeriveAppContainerSidFromAppContainerName(ProfileName, out nint sid);
        // If the SID cannot be derived, the grant is treated as not inheriting.
        if (initial < 0 || sid == 0) return false;
        try
        {
            var identity = new SecurityIdentifier(sid);
            foreach (FileSystemAccessRule rule in new DirectoryInfo(folder)
                .GetAccessControl(AccessControlSections.Access)
                .GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference.Equals(identity)
                    && rule.AccessControlType == AccessControlType.Allow
                    && rule.InheritanceFlags != InheritanceFlags.None)
                    return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return false;
        }
        finally { FreeSid(sid); }
    }

    private static bool PortableOwned(string folder)
    {
        try
        {
            // The folder must contain one of the two marker files, must not be a reparse point,
            // and must be owned by the current user's SID.
            if (!File.Exists(Path.Combine(folder, "LanteZo.portable")) &&
                !File.Exists(Path.Combine(folder, TerminalWorkerMarker))) return false;
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
            IdentityReference? owner = new DirectoryInfo(folder)
                .GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
            using var user = WindowsIdentity.GetCurrent();
            return owner != null && owner.Equals(user.User);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Returns the exact LanteZo-owned refs/deps/config/worker files needed by the process and CoreCLR.</summary>
    internal static IReadOnlyList<string> RuntimeInventory(string folder, string image)
    {
        string full = Path.GetFullPath(folder);
        // The cache is keyed by the normalized folder and image, so later calls skip parsing and
        // the file checks.
        if (inventories.TryGetValue(Path.Combine(full, image), out string[]? published)) return published;
        string stem = Path.GetFileNameWithoutExtension(image);
        if (!SimpleName(image) || stem.Length == 0 ||
            !string.Equals(Path.GetExtension(image), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The worker image must be an executable file name.", nameof(image));
        // These two images share LanteZo.deps.json and LanteZo.runtimeconfig.json. Any other image
        // uses its own stem, e.g. "Foo.exe" needs "Foo.deps.json" and "Foo.runtimeconfig.json".
        string deps = image.Equals("lantezo-tui.exe", StringComparison.OrdinalIgnoreCase)
            || image.Equals("lantezo-archive-worker.exe", StringComparison.OrdinalIgnoreCase)
            ? "LanteZo" : stem;
        var pending = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            image, deps + ".deps.json", deps + ".runtimeconfig.json",
        };
        var manifest = new FileInfo(Path.Combine(full, deps + ".deps.json"));
        // The manifest must exist and be at most 16 MiB before it is read fully into memory.
        if (!manifest.Exists || manifest.Length > 16 * 1024 * 1024)
            throw new IOException("LanteZo's runtime manifest is missing or unexpectedly large.");
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(manifest.FullName),
            new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        // JsonElement.GetProperty throws KeyNotFoundException when runtimeTarget, targets or the
        // target entry is missing. ReadableNow treats that as unreadable.
        string target = root.GetProperty("runtimeTarget").GetProperty("name").GetString()
            ?? throw new IOException("LanteZo's runtime manifest names no target.");
        JsonElement files = root.GetProperty("targets").GetProperty(target);
        foreach (JsonProperty package in files.EnumerateObject())
        {
            foreach (string section in new[] { "runtime", "native", "resources" })
            {
                JsonElement group;
                if (!package.Value.TryGetProperty(section, out group) ||
                    group.ValueKind != JsonValueKind.Object) continue;
                foreach (JsonProperty item in group.EnumerateObject())
                {
                    // Keeps only the part after the last '/'; e.g.
                    // "runtimes/win-x64/native/foo.dll" gives "foo.dll".
                    string name = item.Name[(item.Name.LastIndexOf('/') + 1)..];
                    // A resource entry with a locale lives in a subfolder named by it, e.g. locale
                    // "de" gives "de\LanteZo.resources.dll".
                    string? locale = section == "resources" &&
                                     item.Value.TryGetProperty("locale", out JsonElement value)
                        ? value.GetString() : null;
                    // The file name and locale must each be a single segment, so no manifest entry
                    // can climb out of the folder through them.
                    if (!SimpleName(name) || locale != null && !SimpleName(locale))
                        throw new IOException("LanteZo's runtime manifest names a file outside its folder.");
                    string root_relative = locale == null ? name : Path.Combine(locale, name);
                    string archive_relative = item.Name.Replace('/', Path.DirectorySeparatorChar);
                    // The flat root-relative name is preferred. The manifest's own relative path
                    // is used only when the flat file is missing and that path exists inside the
                    // folder. For example, with no folder\X.dll but a folder\lib\a\X.dll, the
                    // entry "lib/a/X.dll" is used. If neither exists, the flat name is kept and
                    // the loop below throws for it.
                    pending.Add(!File.Exists(Path.Combine(full, root_relative)) &&
                        Inside(full, archive_relative) &&
                        File.Exists(Path.Combine(full, archive_relative))
                        ? archive_relative : root_relative);
                }
            }
        }
        // The count limit applies after de-duplication.
        if (pending.Count > 10_000)
            throw new IOException("LanteZo's runtime manifest names unexpectedly many files.");
        foreach (string relative in pending)
        {
            string path = Path.Combine(full, relative);
            if (!Inside(full, relative))
                throw new IOException("LanteZo's runtime manifest names a file outside its folder.");
            // Each ancestor subfolder of an entry is checked for a reparse point, so a linked
            // subfolder cannot redirect files outside the runtime.
            for (string? part = Path.GetDirectoryName(relative);
                 !string.IsNullOrEmpty(part);
                 part = Path.GetDirectoryName(part))
                if ((File.GetAttributes(Path.Combine(full, part)) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("LanteZo's runtime folder contains a link.");
            if (!File.Exists(path))
                throw new IOException($"LanteZo's runtime is incomplete: {relative} is missing.");
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException($"LanteZo's runtime contains a link: {relative}.");
        }
        // GetOrAdd makes concurrent callers share whichever array was stored first.
        return inventories.GetOrAdd(Path.Combine(full, image), pending.ToArray());
    }

    /// <summary>
    /// Invalid file-name characters include both directory separators on Windows, so a simple name
    /// is always a single path segment.
    /// </summary>
    private static bool SimpleName(string name) => name.Length > 0 && name != "." && name != ".." &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Containment is checked on the normalized path plus a trailing separator. This rejects the
    /// root itself and siblings with a shared prefix. For example, root C:\App with "..\AppX\a.dll"
    /// resolves to C:\AppX\a.dll, which does not start with "C:\App\".
    /// </summary>
    private static bool Inside(string root, string relative)
    {
        if (Path.IsPathRooted(relative)) return false;
        string full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Provisioning: grants the confined worker identity read and
    /// execute under a dedicated self-contained LanteZo's own runtime folder —
    /// never the folder, or a user file, beside a framework-dependent install.
    /// </summary>
    public static void ProvisionRuntimeReadAccess(
        string workerAssetDirectory, string image = "LanteZo.exe")
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The raw argument is checked for full qualification below, so a relative directory is
        // refused even though it was resolved here.
        string full = Path.GetFullPath(workerAssetDirectory);
        // The folder must be fully qualified, exist, not be a link, and hold both coreclr.dll and
        // LanteZo.Core.dll.
        if (!Path.IsPathFullyQualified(workerAssetDirectory) ||
            !Directory.Exists(full) ||
            (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 ||
            !File.Exists(Path.Combine(full, "coreclr.dll")) ||
            !File.Exists(Path.Combine(full, "LanteZo.Core.dll")))
            throw new ArgumentException("A real self-contained worker asset directory is required.");
        IReadOnlyList<string> files = RuntimeInventory(full, image);
        // Collects only subfolders between the root and the files; the root itself is handled
        // separately below.
        var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
            for (string? parent = Path.GetDirectoryName(file);
                 !string.IsNullOrEmpty(parent);
                 parent = Path.GetDirectoryName(parent))
                folders.Add(parent);
        using var setup = new ProfileSetup();
        using Profile profile = Profile.Open();
        // The root is the only folder whose inheriting grants are withdrawn. That leaves explicit
        // per-file grants, which FolderGrantInherits then no longer reports as inheriting.
        profile.GrantFolderTraverse(full, true);
        // Intermediate folders get traverse grants on top of what they have, with nothing removed.
        foreach (string value in folders) profile.GrantFolderTraverse(Path.Combine(full, value), false);
        foreach (string value in files) profile.GrantFileRead(Path.Combine(full, value));
        // Write denial runs while the mutex is still held, after the read grants.
        profile.DenyProfileWrites();
    }

    /// <summary>
    /// Reading this property creates the profile if it does not exist, and waits for the setup
    /// mutex.
    /// </summary>
    internal static string ProfileDirectory
    {
        get
        {
            using var setup = new ProfileSetup();
            using Profile profile = Profile.Open();
            return profile.DirectoryPath();
        }
    }

    /// <summary>Emergency kill; normal use must await graceful disposal.</summary>
    public void Kill()
    {
        // Does nothing after full disposal, because the process handle has been released.
        lock (_lifetimeGate) if (!_fullyDisposed) _process.Kill();
    }

    /// <summary>Revokes the child's Job limits while preserving wall/progress accounting.</summary>
    public void RequestCancellation()
    {
        // Like Kill, this does nothing once the process object is disposed.
        lock (_lifetimeGate) if (!_fullyDisposed) _process.RequestCancellation();
    }

    // Stderr is drained continuously. Only the first 8 KiB is retained, and
    // reading more than 64 KiB sets ErrorLimitExceeded and force-stops the
    // confined child immediately.
    private async Task<string> DrainErrorAsync()
    {
        // Fixed buffers: up to 8 KiB is kept, read in 4 KiB chunks.
        byte[] captured = new byte[8192];
        byte[] chunk = new byte[4096];
        int kept = 0;
        int total = 0;
        try
        {
            while (true)
            {
                int count = await _process.Error.ReadAsync(chunk).ConfigureAwait(false);
                if (count == 0) break;
                // Only the space left in the capture buffer is copied. Bytes beyond 8 KiB are
                // still counted but dropped.
                int retained = Math.Min(count, captured.Length - kept);
                chunk.AsSpan(0, retained).CopyTo(captured.AsSpan(kept));
                kept += retained;
                total += count;
                // The limit is strictly over 64 KiB. For example, with full 4 KiB reads, 16 chunks
                // reach exactly 65536 and continue, and the 17th brings the total to 69632 and
                // stops.
                if (total > 64 * 1024)
                {
                    Volatile.Write(ref _errorLimitExceeded, 1);
                    _process.Kill();
                    break;
                }
            }
        }
        catch (IOException)
        {
            // A broken stderr pipe also kills the child, and whatever was captured so far is still
            // returned.
            _process.Kill();
        }
        return Encoding.UTF8.GetString(captured, 0, kept);
    }

    public ValueTask DisposeAsync()
    {
        // The task is created once under the lock, so repeated or concurrent disposal waits on the
        // same sequence.
        lock (_lifetimeGate)
            return new(_disposeTask ??= StopAndReapAsync());
    }

    private async Task StopAndReapAsync()
    {
        // The child is killed first, then exit is polled every 10 ms.
        _process.Kill();
        while (!_process.HasExited)
            await Task.Delay(10).ConfigureAwait(false);
        // The drain is awaited before the snapshot, so ErrorForQualification has finished once
        // disposal completes.
        await _errorDrain.ConfigureAwait(false);
        lock (_lifetimeGate)
        {
            // The finally block marks the object disposed and releases the process even if reading
            // the exit code or CPU time throws.
            try
            {
                _finalExitCode = _process.ExitCode;
                _finalCpu = _process.TotalProcessorTime;
            }
            finally
            {
                // The native process object is released only at an explicit
                // full-disposal boundary, after this wait has completed.
                _fullyDisposed = true;
                _process.Dispose();
            }
        }
    }

    /// <summary>
    /// Breadth-first walk that returns the root, every directory and every file. Any reparse point,
    /// depth over 16, or more than the maximum entries (counting queued directories) throws.
    /// DenyProfileWrites calls it with a maximum of 4096.
    /// </summary>
    private static IReadOnlyList<string> CollectRealTree(string root, int maximum)
    {
        var queue = new Queue<(string Path, int Depth)>();
        var files = new List<string>();
        queue.Enqueue((root, 0));
        while (queue.TryDequeue(out (string Path, int Depth) item))
        {
            if (files.Count >= maximum || item.Depth > 16)
                throw new IOException("The archive worker tree is unexpectedly large.");
            FileAttributes attributes = File.GetAttributes(item.Path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The archive worker tree contains a link.");
            files.Add(item.Path);
            foreach (string child in Directory.EnumerateFileSystemEntries(item.Path))
            {
                FileAttributes child_attributes = File.GetAttributes(child);
                if ((child_attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The archive worker tree contains a link.");
                if ((child_attributes & FileAttributes.Directory) != 0)
                    queue.Enqueue((child, item.Depth + 1));
                else
                {
                    if (files.Count >= maximum)
                        throw new IOException("The archive worker tree is unexpectedly large.");
                    files.Add(child);
                }
                if (queue.Count + files.Count > maximum)
                    throw new IOException("The archive worker tree is unexpectedly large.");
            }
        }
        return files;
    }

    private static unsafe void SetProfileIntegrity(string path)
    {
        // SDDL mandatory label at medium level with no-write-up, inherited by objects and
        // containers. It is converted to its binary SACL form for the native call.
        RawAcl acl = new RawSecurityDescriptor("S:(ML;OICI;NW;;;ME)").SystemAcl;
        byte[] binary = new byte[acl.BinaryLength];
        acl.GetBinaryForm(binary, 0);
        fixed (byte* pointer = binary)
        {
            // Only the SACL argument is supplied; owner, group and DACL are passed as zero. A
            // nonzero Win32 error is raised as a Win32Exception.
            uint error = SetNamedSecurityInfoW(
                path, 1, 0x10, 0, 0, 0, (nint)pointer);
            if (error != 0)
                throw new Win32Exception((int)error,
                    "The archive profile could not be protected from low-integrity writes.");
        }
    }

    /// <summary>
    /// Serializes profile setup through a session-local named mutex, waiting up to 60 seconds. An
    /// abandoned mutex counts as owned. A timeout disposes the mutex and throws.
    /// </summary>
    private sealed class ProfileSetup : IDisposable
    {
        private const string Name = "Local\\LanteZo.ArchiveWriter.v1.ProfileSetup";
        private readonly bool owned;
        private readonly Mutex mutex = new(false, Name);

        internal ProfileSetup()
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                mutex.Dispose();
                throw new IOException("Another LanteZo process did not finish preparing the archive worker profile.");
            }
        }

        public void Dispose()
        {
            // The mutex is released only if it was acquired, and the handle is always disposed.
            try { if (owned) mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }

    /// <summary>
    /// Owns a profile SID pointer until Dispose frees it. Identity builds a new SecurityIdentifier
    /// from that pointer on each access.
    /// </summary>
    private sealed class Profile : IDisposable
    {
        public Profile(nint sid) => Sid = sid;
        public nint Sid { get; }
        private SecurityIdentifier Identity => new(Sid);

        public static ArchiveAppContainer.Profile Open()
        {
            // Tries to create the profile. On the one failure code tested next, it derives the SID
            // of the existing profile instead.
            int result = ArchiveAppContainer.CreateAppContainerProfile(
                ArchiveAppContainer.ProfileName, "LanteZo archive worker",
                "Stream-only archive transformation", 0, 0, out nint sid);
            if (result == unchecked((int)0x800700B7))
                result = ArchiveAppContainer.DeriveAppContainerSidFromAppContainerName(
                    ArchiveAppContainer.ProfileName, out sid);
            // Any other negative HRESULT is thrown as its managed exception.
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            if (sid == 0) throw new IOException("The archive AppContainer profile has no identity.");
            return new Profile(sid);
        }

        /// <summary>Grants traverse rights on one folder, optionally withdrawing the identity's inheriting grants first.</summary>
        public void GrantFolderTraverse(string path, bool withdrawInherited)
        {
            var security_folder = new DirectoryInfo(path);
            // A reparse-point folder is refused, so the grant cannot land on a link target.
            if ((security_folder.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Runtime grants cannot follow a directory link.");
            DirectorySecurity security = security_folder.GetAccessControl(AccessControlSections.Access);
            // When asked, only explicit allow rules for this exact identity that pass to contents
            // are removed; other identities' rules stay.
            if (withdrawInherited)
            {
                // Remove only contents-inheriting allow grants from the exact profile identity.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(
                    true, false, typeof(SecurityIdentifier)))
                    if (rule.IdentityReference.Equals(Identity) &&
                        rule.AccessControlType == AccessControlType.Allow &&
                        rule.InheritanceFlags != InheritanceFlags.None)
                        security.RemoveAccessRuleSpecific(rule);
            }
            // The added grant has no inheritance flags, so it covers this folder alone.
            security.AddAccessRule(new FileSystemAccessRule(
                Identity, FolderRights, InheritanceFlags.None,
                PropagationFlags.None, AccessControlType.Allow));
            security_folder.SetAccessControl(security);
        }

        public void GrantFileRead(string path)
        {
            var security_file = new FileInfo(path);
            // Only regular files get a grant; directories and links throw.
            if ((security_file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Runtime grants apply only to regular files.");
            FileSecurity security = security_file.GetAccessControl(AccessControlSections.Access);
            // Non-inheriting ReadAndExecute for the container identity only.
            security.AddAccessRule(new FileSystemAccessRule(
                Identity, FileSystemRights.ReadAndExecute, InheritanceFlags.None,
                PropagationFlags.None, AccessControlType.Allow));
            security_file.SetAccessControl(security);
        }

        public string DirectoryPath()
        {
            // The path is allocated by the native call and freed in the finally block.
            int result = ArchiveAppContainer.GetAppContainerFolderPath(
                Identity.Value, out nint pointer);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            try
            {
                string path = Marshal.PtrToStringUni(pointer)
                    ?? throw new IOException("The archive worker profile path is unavailable.");
                string expected = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Packages", ArchiveAppContainer.ProfileName);
                string full = Path.GetFullPath(path);
                // Accepts either the Packages folder for the profile name or its AC subfolder. In
                // both cases the Packages folder is returned.
                if (!full.Equals(expected, StringComparison.OrdinalIgnoreCase) &&
                    !full.Equals(Path.Combine(expected, "AC"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The archive AppContainer profile is outside its expected per-user directory.");
                // Neither the returned folder nor the expected folder may be a reparse point.
                if ((File.GetAttributes(expected) & FileAttributes.ReparsePoint) != 0 ||
                    (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The archive profile directory is a link.");
                return expected;
            }
            finally { if (pointer != 0) Marshal.FreeCoTaskMem(pointer); }
        }

        public void DenyProfileWrites()
        {
            DirectoryInfo profile = new(DirectoryPath());
            DirectorySecurity security = profile.GetAccessControl();
            // The inheriting deny removes create, append, attribute and extended-attribute writes,
            // delete, permission changes and ownership changes for the container identity.
            security.AddAccessRule(new FileSystemAccessRule(
                Identity,
                FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Deny));
            // The tree is collected and checked for links before the new ACL is written.
            IReadOnlyList<string> files = ArchiveAppContainer.CollectRealTree(profile.FullName, 4096);
            profile.SetAccessControl(security);
            // Each collected entry, including the profile root, also gets the medium-integrity
            // no-write-up label.
            foreach (string path in files)
                ArchiveAppContainer.SetProfileIntegrity(path);
        }

        /// <summary>
        /// Disposal frees the SID, which was obtained from the native profile calls.
        /// </summary>
        public void Dispose() => ArchiveAppContainer.FreeSid(Sid);
    }
}
