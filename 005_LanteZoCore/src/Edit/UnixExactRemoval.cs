using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Edit;

// Steps for removing one tree leaf by leaf so another process keeps what it contributed:
// take the kernel lease on the file being removed at the start;
// read the file back through the handle that holds the lease;
// then remove the leaf we had read, only if the lease was never broken.
internal static partial class UnixExactRemoval
{
    /// <summary>
    /// Linux fcntl command for setting a lease; GetLease reads back the lease held on a descriptor.
    /// </summary>
    private const int SetLease = 1024;
    private const int GetLease = 1025;
    private const int WriteLease = 1;
    private const int Unlock = 2;
    private const int SigIo = 29;
    /// <summary>
    /// Shared prefix of the messages from TakeLease and Unlink that mean another process opened the
    /// file; IsInUse matches on it.
    /// </summary>
    private const string InUse = "another program ";

    /// <summary>
    /// Set to 1 by the first caller, so the signal setup runs at most once per process.
    /// </summary>
    private static int signalIgnored;

    /// <summary>
    /// AsyncLocal, so a hook set in one test's flow is not seen by removals running in other flows.
    /// </summary>
    internal static readonly AsyncLocal<Action<string>?> BeforeSetAside = new();

    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(int fd, int command, int argument);

    [LibraryImport("libc", EntryPoint = "unlinkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int UnlinkAt(int directory, string leaf, int flags);

    [LibraryImport("libc", EntryPoint = "signal", SetLastError = true)]
    private static partial nint Signal(int signal, nint handler);

    // The kernel sends this signal to the lease holder when another process opens the leased file,
    // and its default action ends the process.
    // It is ignored once; a handler that was already installed is put back.
    private static void IgnoreLeaseBreakSignal()
    {
        if (Interlocked.Exchange(ref signalIgnored, 1) != 0)
        {
            return;
        }
        // Handler value 1 is SIG_IGN. The old handler is returned; 0 is SIG_DFL and -1 is SIG_ERR.
        var previous = Signal(SigIo, (nint)1);
        // Only a real handler that someone installed is put back; default, ignore and error
        // results leave the signal ignored.
        if (previous != 0 && previous != 1 && previous != -1)
        {
            Signal(SigIo, previous);
        }
    }

    // Takes the lease over the file at the beginning of its removal.
    // The lease is kept on the open handle until it is given back or broken,
    // so every read of the file from the first check to the removal runs while the program holds it.
    // A null result means the lease is held (or the system has no leases); any other result says why the file is kept.
    internal static string? TakeLease(SafeFileHandle file, string what)
    {
        if (!OperatingSystem.IsLinux())
        {
            return null; // macOS has no lease over a regular file.
        }
        IgnoreLeaseBreakSignal();
        if (Fcntl(UnixArchiveNative.Fd(file), SetLease, WriteLease) == 0)
        {
            return null;
        }
        var error = Marshal.GetLastPInvokeError();
        // EAGAIN: the kernel refuses a write lease while another descriptor has the file open.
        return error == 11
            ? $"another program has {what} open; close it, then try again"
            : $"LanteZo could not check whether another program has {what} open (errno {error.ToString(CultureInfo.InvariantCulture)})";
    }

    // Whether a BlockedBy reason ended the read because another process wants the lease
    // (any other reason means the file could not be read).
    internal static bool IsInUse(string reason) => reason.StartsWith(InUse, StringComparison.Ordinal);

    // Gives the lease back once we no longer use an open file handle.
    // Closing the handle gives it back by itself, but that happens later, at the end of the removal.
    internal static void ReleaseLease(SafeFileHandle file)
    {
        if (OperatingSystem.IsLinux())
        {
            Fcntl(UnixArchiveNative.Fd(file), SetLease, Unlock);
        }
    }

    /// <summary>
    /// Anything other than a write lease still in place counts as broken. Off Linux there is no
    /// lease, so this is always true.
    /// </summary>
    private static bool Unbroken(SafeFileHandle file)
        => !OperatingSystem.IsLinux() || Fcntl(UnixArchiveNative.Fd(file), GetLease, 0) == WriteLease;

    // Removes one leaf once while the caller holds the lease on it (TakeLease before this).
    // A null result means the caller can go on to remove the folder that was around this file;
    // any other result says why the file is kept.
    internal static string? Unlink(SafeFileHandle directory, string name, SafeFileHandle held, string identity, string what, CancellationToken ct)
    {
        if (!Unbroken(held))
        {
            return $"another program opened {what} while it was checked";
        }
        var now = UnixFiles.StatChild(directory, name);
        // A missing child gives null, which never equals the recorded identity, so a vanished file
        // is reported as replaced.
        if (now?.Identity.ToString() != identity)
        {
            return $"{what} was replaced";
        }
        // This is the last point where cancelling leaves the name untouched.
        ct.ThrowIfCancellationRequested();
        // Test-only hook: lets a test replace the name here, the moment after the check,
        // so the guarded rename that follows has something to refuse.
        BeforeSetAside.Value?.Invoke(name);
        // A fresh random name for each attempt, so this attempt does not land on a name left by an
        // earlier one.
        var setAside = ".lantezo-removing-" + Guid.NewGuid().ToString("N");
        if (UnixArchiveNative.RenameExclusive(directory, name, setAside) != 0)
        {
            return Errno($"{what} could not be set aside for removal");
        }
        // The leaf is checked again under its new name. If it is a different file or the lease
        // broke, it goes back under its old name.
        now = UnixFiles.StatChild(directory, setAside);
        if (now?.Identity.ToString() != identity || !Unbroken(held))
        {
            if (UnixArchiveNative.RenameExclusive(directory, setAside, name) != 0)
            {
                return $"{what} changed during its removal and is kept as {setAside}";
            }
            return $"{what} changed during its removal and is kept";
        }
        if (UnlinkAt(UnixArchiveNative.Fd(directory), setAside, 0) != 0)
        {
            return Errno($"{what} could not be removed") + $"; it is kept as {setAside}";
        }
        // Read through the held handle after the unlink. A file that had 2 links now reports 1,
        // which means a name survives elsewhere.
        var others = ArchiveUnixOuterMetadata.Capture(held, default).Native.LinkCount;
        UnixArchiveNative.SyncDirectory(directory);
        return others == 0 ? null : $"{what} has another link, which is kept";
    }

    // Removes the folder of one file once its leaf is gone.
    internal static string? RemoveFolder(SafeFileHandle parent, string name, string identity, string what)
    {
        var now = UnixFiles.StatChild(parent, name);
        if (now?.Identity.ToString() != identity)
        {
            return $"{what} was replaced";
        }
        // AT_REMOVEDIR is 0x200 on Linux and 0x80 on macOS. With it, unlinkat removes only an
        // empty directory.
        var flags = OperatingSystem.IsMacOS() ? 0x80 : 0x200;
        if (UnlinkAt(UnixArchiveNative.Fd(parent), name, flags) != 0)
        {
            return Errno($"{what} could not be removed");
        }
        // If the same directory is still found under the name after a reported success, it is
        // treated as not removed.
        now = UnixFiles.StatChild(parent, name);
        if (now?.Identity.ToString() == identity)
        {
            return $"{what} is still present";
        }
        UnixArchiveNative.SyncDirectory(parent);
        return null;
    }

    // Opens a child without confusing "it is not there" with everything else.
    internal static SafeFileHandle? TryOpen(SafeFileHandle parent, string name, bool directory)
    {
        try
        {
            return directory ? UnixArchiveNative.ChildDirectory(parent, name) : UnixArchiveNative.Child(parent, name, false);
        }
        catch (IOException error) when (error.HResult == 2)
        {
            return null;
        }
    }

    /// <summary>
    /// Must run right after the failing call, before any other P/Invoke overwrites the saved errno.
    /// </summary>
    private static string Errno(string what) => $"{what} (errno {Marshal.GetLastPInvokeError().ToString(CultureInfo.InvariantCulture)})";
}
