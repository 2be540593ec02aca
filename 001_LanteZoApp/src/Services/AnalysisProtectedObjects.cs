/*
 * Identifies the program's own directories by native object identity and classifies system-managed
 * paths by fixed location rules. CaptureDirectoryIdentitiesAsync gathers the write folders, the
 * app base directory and the data root. For each, it runs Capture on the I/O scheduler keyed to
 * that path's device. Capture climbs to the nearest existing directory and follows a reparse point
 * to its final target. It opens a platform backend there and returns its identity only for a
 * native-bound, non-cloud directory that passes the read-scope check.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

/// <summary>Captures the verified identities of the program's own directories and recognises system-managed locations.</summary>
internal sealed class AnalysisProtectedObjects(Core.State.AppPaths paths, DeviceIoScheduler io)
{
    private const int MaximumDirectories = 64;

    /// <summary>
    /// The profile's private snapshots (0) and scratch (1) directories with their paths, each opened
    /// once and lent to every analysis that takes it while any of them still holds it open.
    /// </summary>
    internal readonly (string Path, AnalysisSharedPrivateDirectory Directory)?[] SharedDirectories = new (string, AnalysisSharedPrivateDirectory)?[2];

    internal static bool IsSystemManagedLocation(string location)
    {
        // On Windows, a location is system-managed when it is under the Windows folder (if that
        // folder is known), or under the volume's $Recycle.Bin or System Volume Information.
        if (OperatingSystem.IsWindows())
        {
            string? root = Path.GetPathRoot(location);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return (windows.Length != 0 && PathUtil.IsSameOrUnder(location, windows))
                || PathUtil.IsSameOrUnder(location, Path.Combine(root!, "$Recycle.Bin"))
                || PathUtil.IsSameOrUnder(location, Path.Combine(root!, "System Volume Information"));
        }
        // && binds tighter than ||, so on macOS this means /System outside /System/Volumes/Data,
        // or anything under /private/var/db; other systems test the six listed roots.
        return OperatingSystem.IsMacOS()
            ? PathUtil.IsSameOrUnder(location, "/System") && !PathUtil.IsSameOrUnder(location, "/System/Volumes/Data")
                || PathUtil.IsSameOrUnder(location, "/private/var/db")
            : new[] { "/boot", "/dev", "/etc", "/proc", "/sys", "/run" }.Any(root => PathUtil.IsSameOrUnder(location, root));
    }

    internal async Task<IReadOnlySet<string>> CaptureDirectoryIdentitiesAsync(CancellationToken cancellation)
    {
        // Paths are made full and de-duplicated with the safety comparer before the 64-directory
        // limit applies.
        string[] directories = paths.WriteFolders.Select(item => item.Item2).Append(AppContext.BaseDirectory)
            .Concat(paths.DataRoot is { } dataRoot ? new[] { dataRoot } : Array.Empty<string>())
            .Select(Path.GetFullPath).Distinct(PathUtil.SafetyComparer).ToArray();
        if (directories.Length > MaximumDirectories) throw new NotSupportedException("The LanteZo artifact boundary exceeds its limit.");
        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (string protectedPath in directories)
        {
            // Scratch is optional only when it has been moved from the default and is this path; a
            // missing optional scratch then yields no identity instead of an ancestor's.
            bool optionalScratch = paths.AnalysisScratchDirectory != paths.DefaultAnalysisScratchDirectory
                && PathUtil.SafetyComparer.Equals(protectedPath, paths.AnalysisScratchDirectory);
            if (await AnalysisIo.Run(io, (AnalysisIoDevices)PathUtil.GetDeviceKey(protectedPath), token => Capture(protectedPath, token, optionalScratch), cancellation).ConfigureAwait(false) is { } identity)
                identities.Add(identity);
        }
        return identities;
    }

    private static string? Capture(string path, CancellationToken cancellation, bool optionalScratch)
    {
        // Depth 0 to 256 allows up to 257 steps; for example, a missing "/a/b/c" is retried as
        // "/a/b", and a plain file is replaced by its parent in the same way.
        for (int depth = 0; depth <= 256; depth++)
        {
            cancellation.ThrowIfCancellationRequested();
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                if (optionalScratch) return null;
                path = Parent(path);
                continue;
            }
            bool reparse = attributes.HasFlag(FileAttributes.ReparsePoint);
            if (!reparse && !attributes.HasFlag(FileAttributes.Directory)) { path = Parent(path); continue; }
            string target = reparse ? LinkTarget(path) : path;
            IAnalysisBackend backend = !OperatingSystem.IsWindows()
                ? new UnixAnalysisBackend(target) : new WindowsAnalysisBackend(target);
            try
            {
                if (backend.Root.Assurance != IdentityAssurance.BoundNativeObject
                    || backend.RootEntry is not { Kind: AnalysisKind.Directory, Cloud: not true } entry
                    || entry.Identity is not { } identity)
                    throw new IOException("A protected LanteZo directory cannot be verified.");
                backend.ValidateReadScope(backend.RootEntry);
                // Resolving again after the checks detects a link that was retargeted while the
                // backend was open.
                if (reparse && !PathUtil.SafetyComparer.Equals(target, LinkTarget(path)))
                    throw new AnalysisSourceChangedException();
                return identity;
            }
            finally { AnalysisIo.CloseOnWorker(backend); }
        }
        throw new IOException("A protected LanteZo directory exceeds the ancestry limit.");
    }

    /// <summary>
    /// At a root, GetDirectoryName gives null, which ends the climb with an IOException.
    /// </summary>
    private static string Parent(string path) => Path.GetDirectoryName(path)
        ?? throw new IOException("A protected LanteZo directory is unavailable.");

    private static string LinkTarget(string path)
    {
        string? target = Directory.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName;
        return target is null || !Path.IsPathFullyQualified(target)
            ? throw new IOException("A redirected LanteZo directory cannot be verified.") : target;
    }
}
