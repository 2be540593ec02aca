/*
 * Builds and starts an elevated launch of the launcher executable, then follows that launch. The
 * launch gets "--new-instance" and any requested journal, folder, link-review or task arguments.
 * Before either start method runs the process, RequireLauncher checks that the launcher and
 * LanteZo.exe sit in the same folder. CaptureVolumes records which local volume device each path's
 * drive letter points to, and VerifyVolumes captures again and compares, so a caller captures
 * first and verifies later. Start can wait for the new process to become idle, while
 * StartFileRetry returns a task that finishes when the process exits or the token is cancelled.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace LanteZo.App.Services;

internal static class AdministratorWindow
{
    internal const string LauncherName = "LanteZo.AdminLauncher.exe";
    internal const string ExecutableName = "LanteZo.exe";

    internal static ProcessStartInfo CreateStartInfo(Core.Resources.Location? journal = null, (string Target, string Scan)? folder = null, (string? Link, string Scan)? linkReview = null, (string Role, string Scan)? task = null, string? applicationFolder = null)
    {
        // The launcher is resolved under applicationFolder, or under the application base
        // directory when that is null. UseShellExecute with the "runas" verb makes Windows ask for
        // elevation, and the working directory is the system directory.
        ProcessStartInfo info = new(Path.Combine(applicationFolder ?? AppContext.BaseDirectory, LauncherName))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Environment.SystemDirectory
        };
        // Each optional request below adds its flag followed by exactly two values, in a fixed
        // order.
        info.ArgumentList.Add("--new-instance");
        // A null journal gives a null session, so the journal flag is added only when a Session is
        // present.
        string? session = journal?.Session;
        if (session is not null)
        {
            info.ArgumentList.Add("--change-journal");
            info.ArgumentList.Add(journal!.Path);
            info.ArgumentList.Add(session);
        }
        if (folder is { } step)
        {
            info.ArgumentList.Add("--reopen-denied-folder");
            info.ArgumentList.Add(step.Target);
            info.ArgumentList.Add(step.Scan);
        }
        if (linkReview is { } review)
        {
            info.ArgumentList.Add("--review-symbolic-links");
            info.ArgumentList.Add(review.Link!);
            info.ArgumentList.Add(review.Scan);
        }
        if (task is { } scan)
        {
            info.ArgumentList.Add("--review-administrator-task");
            info.ArgumentList.Add(scan.Role);
            info.ArgumentList.Add(scan.Scan);
        }
        return info;
    }

    internal static Dictionary<string, string> CaptureVolumes(IEnumerable<string> paths)
    {
        Dictionary<string, string> volumes = new();
        foreach (string path in paths)
        {
            // Keys are upper-cased roots, so "c:\a" and "C:\b" share the key "C:\" and only the
            // first path on a drive is resolved. A path without a root uses the key "".
            string drive = (Path.GetPathRoot(path) ?? "").ToUpperInvariant();
            if (!volumes.ContainsKey(drive))
                volumes.Add(drive, LocalVolume(path) ?? throw new NotSupportedException("Administrator review requires local Windows drives."));
        }
        return volumes;
    }

    internal static void VerifyVolumes(IEnumerable<string> paths, Dictionary<string, string> volumes)
    {
        // Fails when any drive captured now is missing from the earlier map or resolves to a
        // different device name, compared without regard to case. Drives present only in the
        // earlier map are ignored.
        if (CaptureVolumes(paths).Any(pair =>
            !volumes.TryGetValue(pair.Key, out string? expected) || !string.Equals(pair.Value, expected, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Windows could not find the original local drives for this request.");
    }

    /// <summary>
    /// The file must be named as the launcher, and both the launcher and LanteZo.exe must exist in
    /// the same folder.
    /// </summary>
    internal static void RequireLauncher(ProcessStartInfo info)
    {
        string directory = Path.GetDirectoryName(info.FileName) ?? "";
        // The launcher name is matched case-insensitively, but both files must actually exist on
        // disk.
        if (!Path.GetFileName(info.FileName).Equals(LauncherName, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(info.FileName)
            || !File.Exists(Path.Combine(directory, ExecutableName)))
            throw new FileNotFoundException(
                $"{LauncherName} or {ExecutableName} is missing from {Formatters.SafeName(directory)}. " +
                "LanteZo opens an administrator window only through this launcher, which first removes the account's .NET runtime settings. " +
                "Reinstall LanteZo.", info.FileName);
    }

    internal static void Start(ProcessStartInfo info, bool waitForStartup)
    {
        // The check runs before Process.Start, so a missing launcher throws FileNotFoundException
        // instead of raising an elevation prompt.
        RequireLauncher(info);
        using Process process = Process.Start(info) ?? throw new InvalidOperationException("Windows did not start LanteZo.");
        // Waits up to 60000 ms for the process to become idle. Disposing the Process object on
        // return does not end the launched process.
        if (waitForStartup)
            process.WaitForInputIdle(60000);
    }

    internal static Task StartFileRetry(ProcessStartInfo info, CancellationToken stopping)
    {
        RequireLauncher(info);
        // The Process object is handed to WaitAsync, which disposes it once waiting ends.
        return WaitAsync(Process.Start(info) ?? throw new InvalidOperationException("Windows did not start LanteZo."), stopping);
    }

    internal static string? LocalVolume(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Drops the \\?\ prefix, so "\\?\D:\x" becomes "D:\x".
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
        // Only drive-letter paths of the form "X:\" qualify; UNC and relative paths return null.
        // The device lookup receives the first three characters, for example "D:\".
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return null;
        return Platform.Windows.Recovery.DeviceTopology.VolumeDevice(path[..3]);
    }

    internal static async Task WaitAsync(Process process, CancellationToken stopping)
    {
        using (process)
        {
            // Cancelling stopping only stops the wait and completes the task normally; it does not
            // end the process. An OperationCanceledException thrown while stopping is not
            // cancelled still propagates.
            try { await process.WaitForExitAsync(stopping).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        }
    }
}
