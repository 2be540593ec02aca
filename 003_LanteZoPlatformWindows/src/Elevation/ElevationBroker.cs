using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Platform.Windows.Analysis;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Elevation;

/// <summary>
/// Finds and starts the installed elevated helpers. A helper that runs as administrator must come
/// from the protected installation folder, never from a portable or user-writable copy.
/// </summary>
public static class ElevationBroker
{
    internal const string NtfsMetadataHelper = "lantezo-ntfs-metadata.exe";
    const uint SeeMaskNoCloseProcess = 0x00000040, SeeMaskNoAsync = 0x00000100, SeeMaskFlagNoUi = 0x00000400;
    const int ErrorCancelled = 1223;

    /// <summary>True in the installed native helper process itself.</summary>
    public static bool IsNativeFileSecurityHost =>
        OperatingSystem.IsWindows()
        && string.Equals(Path.GetFileName(Environment.ProcessPath), NtfsMetadataHelper, StringComparison.OrdinalIgnoreCase)
        && InProtectedFolder(Environment.ProcessPath!);

    /// <summary>Returns the installed helper's path, or null with the reason it cannot be used.</summary>
    public static string? LocateNtfsMetadata(bool portable, out string? refusal)
    {
        refusal = null;
        if (!OperatingSystem.IsWindows())
        {
            refusal = "The fast NTFS scan is available on Windows only.";
            return null;
        }
        if (portable)
        {
            refusal = "The fast NTFS scan needs the installed LanteZo. The portable copy uses standard analysis.";
            return null;
        }
        var path = Path.Combine(AppContext.BaseDirectory, NtfsMetadataHelper);
        if (!File.Exists(path))
        {
            refusal = "The read-only NTFS helper is not installed. Use standard analysis here.";
            return null;
        }
        if (!InProtectedFolder(path))
        {
            refusal = "The read-only NTFS helper is not in the protected installation folder. Use standard analysis here.";
            return null;
        }
        return path;
    }

    /// <summary>An image under Program Files, which only administrators can change.</summary>
    static bool InProtectedFolder(string path)
    {
        var full = Path.GetFullPath(path);
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length != 0 && full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Holds the image open without write or delete sharing, so it cannot change while held.</summary>
    public static SafeFileHandle OpenNtfsMetadataImage(string path) =>
        File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>The SHA-256 of the held image's bytes, as uppercase hexadecimal digits.</summary>
    public static string ImageId(SafeFileHandle image)
    {
        using var stream = new FileStream(new SafeFileHandle(image.DangerousGetHandle(), false), FileAccess.Read);
        stream.Position = 0;
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Starts the helper as administrator over the staged plan. The user's refusal of the prompt
    /// throws OperationCanceledException.
    /// </summary>
    internal static ElevatedProcess Launch(string executable, string planPath, string hash, nint owner)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!NtfsMetadataProtocol.ValidNonce(hash)) throw new ArgumentException("Invalid plan hash.", nameof(hash));
        var info = new ShellExecuteInfo
        {
            Size = Marshal.SizeOf<ShellExecuteInfo>(),
            Mask = SeeMaskNoCloseProcess | SeeMaskNoAsync | SeeMaskFlagNoUi,
            Window = owner,
            Verb = "runas",
            File = executable,
            Parameters = "--elevation-plan \"" + planPath + "\" " + hash,
            Directory = Environment.SystemDirectory,
            Show = 0,
        };
        if (!ShellExecuteEx(ref info))
        {
            var error = Marshal.GetLastPInvokeError();
            if (error == ErrorCancelled) throw new OperationCanceledException("The administrator prompt was declined.");
            throw new IOException("The elevated helper could not be started.", new Win32Exception(error));
        }
        if (info.Process == 0) throw new IOException("The elevated helper did not return its process.");
        return new ElevatedProcess(new SafeProcessHandle(info.Process, true));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShellExecuteInfo
    {
        public int Size;
        public uint Mask;
        public nint Window;
        public string? Verb;
        public string File;
        public string? Parameters;
        public string? Directory;
        public int Show;
        public nint Instance;
        public nint IdList;
        public string? Class;
        public nint ClassKey;
        public uint HotKey;
        public nint Icon;
        public nint Process;
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ShellExecuteExW")]
    static extern bool ShellExecuteEx(ref ShellExecuteInfo info);
}

/// <summary>An elevated helper process started by this process, held by its handle.</summary>
internal sealed class ElevatedProcess : IDisposable
{
    readonly SafeProcessHandle _process;

    internal ElevatedProcess(SafeProcessHandle process) => _process = process;

    internal bool WaitForExit(int milliseconds)
    {
        var result = WaitForSingleObject(_process, (uint)milliseconds);
        if (result == 0xFFFFFFFF) throw new IOException("The elevated helper could not be watched.", new Win32Exception(Marshal.GetLastPInvokeError()));
        return result == 0;
    }

    /// <summary>The exit code once the helper has exited.</summary>
    internal int ExitCode => GetExitCodeProcess(_process, out var code)
        ? (int)code : throw new IOException("The elevated helper's exit code could not be read.", new Win32Exception(Marshal.GetLastPInvokeError()));

    /// <summary>
    /// Holds the helper as the metadata pipe's server peer, proving that it runs the expected
    /// image in the requester's session.
    /// </summary>
    internal NtfsMetadataPeer HoldMetadataServer(string executable, uint session)
    {
        var peer = NtfsMetadataPeer.Hold((int)GetProcessId(_process));
        try
        {
            // The id must still name the launched process: same creation time as the held handle.
            if (!GetProcessTimes(_process, out var creation, out _, out _, out _) || creation != peer.Creation)
                throw new UnauthorizedAccessException("The elevated helper process was replaced.");
            peer.RequireIdentity(executable, session);
            return peer;
        }
        catch
        {
            peer.Dispose();
            throw;
        }
    }

    public void Dispose() => _process.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetProcessId(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
}
