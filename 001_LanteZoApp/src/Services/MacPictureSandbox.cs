/*
 * Launches the picture worker under sandbox-exec on macOS with a profile generated for that
 * executable. StartInfo checks the platform, the presence of sandbox-exec and a fully qualified
 * worker path. It then passes -p with ProfileFor's text ahead of the worker command line.
 * ProfileFor grants full reads beneath the collected roots and metadata reads on each root's
 * ancestors, and denies writes, network access, forking and exec of anything but the resolved
 * worker path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.App.Services;

internal static partial class MacPictureSandbox
{
    internal const string Executable = "/usr/bin/sandbox-exec";
    /// <summary>
    /// These go through AddRoot like the app directories, so their ancestors also receive metadata
    /// rights.
    /// </summary>
    private static readonly string[] SystemReadRoots =
    {
        "/System",
        "/Library",
        "/usr",
        "/bin",
        "/sbin",
        "/private/etc",
        "/private/var/db/dyld",
        "/private/var/db/timezone"
    };
    /// <summary>
    /// Granted as exact literals, so this list opens no other path under /dev.
    /// </summary>
    private static readonly string[] Devices = { "/dev/null", "/dev/zero", "/dev/random", "/dev/urandom" };

    [LibraryImport("libc", EntryPoint = "free")]
    private static partial void Free(nint pointer);

    [LibraryImport("libc", EntryPoint = "realpath", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint RealPathNative(string path, nint resolved);

    /// <summary>
    /// The worker path must be fully qualified because the profile allows exec of exactly its
    /// resolved path.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string executable, IReadOnlyList<string> arguments)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("The macOS picture sandbox is available only on macOS.");
        if (!File.Exists(Executable))
            throw new InvalidOperationException(
                "The macOS picture sandbox is unavailable; LanteZo will not decode the picture outside it.");
        if (!Path.IsPathFullyQualified(executable))
            throw new InvalidOperationException(
                "The picture worker executable must have a full path before entering the macOS sandbox.");
        var startInfo = new ProcessStartInfo(Executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-p");
        startInfo.ArgumentList.Add(ProfileFor(executable));
        startInfo.ArgumentList.Add(executable);
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    /// <summary>
    /// Ordinal sorted sets remove repeated roots and keep the profile text identical from run to
    /// run. When the runtime sits in a shared-framework tree, the directory above "shared" is also
    /// added, for example /r for /r/shared/Microsoft.NETCore.App/v.
    /// </summary>
    internal static string ProfileFor(string executable)
    {
        var roots = new SortedSet<string>(StringComparer.Ordinal);
        var metadataPaths = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string path in SystemReadRoots)
            AddRoot(path, ref roots, ref metadataPaths);
        AddRoot(Path.GetDirectoryName(Path.GetFullPath(executable))!, ref roots, ref metadataPaths);
        AddRoot(AppContext.BaseDirectory, ref roots, ref metadataPaths);
        AddRoot(Path.GetDirectoryName(typeof(PictureWorker).Assembly.Location)!, ref roots, ref metadataPaths);
        var runtimeDirectory = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory());
        AddRoot(runtimeDirectory.FullName, ref roots, ref metadataPaths);
        if (runtimeDirectory.Parent?.Name == "Microsoft.NETCore.App"
            && runtimeDirectory.Parent.Parent?.Name == "shared")
        {
            AddRoot(runtimeDirectory.Parent.Parent.Parent?.FullName, ref roots, ref metadataPaths);
        }

        var profile = new StringBuilder();
        // The platform baseline is admitted, then broad writes, network, child work,
        // launch/IPC facilities, device control and terminal control are refused.
        profile.Append(
            "(version 1)(allow default)(deny file-read*)(import \"system.sb\")");
        foreach (string root in roots)
            profile.Append("(allow file-read* (subpath ").Append(Quote(root)).Append("))");
        foreach (string path in metadataPaths)
            profile.Append("(allow file-read-metadata (literal ").Append(Quote(path)).Append("))");
        foreach (string device in Devices)
            profile.Append("(allow file-read* (literal ").Append(Quote(device)).Append("))");
        profile.Append("(deny file-write*)(deny process-fork)(deny network*)");
        // Every exec is denied except the worker's realpath, because the literal has to match the
        // path after symlinks are resolved.
        profile.Append("(deny process-exec*)(allow process-exec (literal ")
            .Append(Quote(RealPath(executable))).Append("))");
        profile.Append("(deny job-creation)(deny mach-lookup)(deny appleevent-send)(deny signal)")
            .Append("(allow signal (target self))");
        profile.Append("(deny iokit-open)(deny pseudo-tty)")
            .Append("(deny file-read* (regex #\"^/dev/(tty|pty|ptmx)\"))");
        return profile.ToString();
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled.
    /// Example: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string path)
    {
        string value = path
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Falls back to the full path on other platforms, when realpath fails, or when the result
    /// cannot be read. The native buffer is released with free, because realpath allocates it when
    /// no buffer is passed.
    /// </summary>
    private static string RealPath(string path)
    {
        string full = Path.GetFullPath(path);
        if (!OperatingSystem.IsMacOS())
            return full;
        nint resolved = RealPathNative(full, 0);
        if (resolved == 0)
            return full;
        try { return Marshal.PtrToStringUTF8(resolved) ?? full; }
        finally { Free(resolved); }
    }

    /// <summary>
    /// Ignores blank and relative paths. Example: /Applications/L.app/Contents/MacOS adds that
    /// root, plus metadata rights on /Applications/L.app/Contents, /Applications/L.app,
    /// /Applications and /. The loop stops when GetDirectoryName returns null at the root.
    /// </summary>
    private static void AddRoot(string? path, ref SortedSet<string> roots, ref SortedSet<string> metadataPaths)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return;
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        roots.Add(full);
        for (string? parent = Path.GetDirectoryName(full);
             !string.IsNullOrWhiteSpace(parent);
             parent = Path.GetDirectoryName(parent))
        {
            metadataPaths.Add(Path.TrimEndingDirectorySeparator(parent));
        }
    }
}
