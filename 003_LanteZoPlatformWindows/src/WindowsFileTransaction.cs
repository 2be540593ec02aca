using System.ComponentModel;
using System.Runtime.InteropServices;
using LanteZo.Core.Archives;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// One NTFS (KTM) transaction. Files opened through it see and change the transacted state only,
/// and nothing becomes visible to others until <see cref="Commit"/>; disposal without a commit
/// rolls every change back. A file held open in it is also pinned: other writers meet a
/// transactional conflict until the transaction ends.
/// </summary>
internal sealed class WindowsFileTransaction : IDisposable
{
    private const uint FileSupportsEncryption = 0x00020000;
    private readonly SafeFileHandle _transaction;
    private readonly List<SafeFileHandle> _pins = [];
    private bool _committed, _disposed;

    internal WindowsFileTransaction(string description, TimeSpan timeout = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // A zero timeout lets the transaction live until it is committed or rolled back.
        _transaction = CreateTransaction(0, 0, 0, 0, 0, (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue), description);
        if (_transaction.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not start a file transaction.");
    }

    /// <summary>Whether the volume of the held object can encrypt files (EFS).</summary>
    internal static bool CanEncrypt(SafeFileHandle handle)
    {
        if (!GetVolumeInformationByHandle(handle, null, 0, out _, out _, out var flags, null, 0))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not read the volume's features.");
        return (flags & FileSupportsEncryption) != 0;
    }

    /// <summary>The full path Windows now gives the held object, in \\?\ form.</summary>
    internal static string HeldPath(SafeFileHandle file)
    {
        var buffer = new char[32768];
        var length = GetFinalPathNameByHandle(file, buffer, buffer.Length, 0 /* FILE_NAME_NORMALIZED | VOLUME_NAME_DOS */);
        if (length == 0 || length >= buffer.Length)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not name the held object.");
        return new string(buffer, 0, length);
    }

    /// <summary>
    /// Marks the held object for deletion when its last handle closes; when the handle was opened
    /// in a transaction, the deletion belongs to it. With <paramref name="posix"/> the name goes at
    /// once.
    /// </summary>
    internal static void RemoveOnClose(SafeFileHandle file, bool posix = true)
    {
        // FILE_DISPOSITION_INFO_EX: DELETE, plus POSIX_SEMANTICS.
        var flags = 0x1u | (posix ? 0x2u : 0u);
        if (SetFileInformationByHandle(file, 21 /* FileDispositionInfoEx */, ref flags, 4)) return;
        var error = Marshal.GetLastPInvokeError();
        if (posix) throw new Win32Exception(error, "Windows could not mark the held object for removal.");
        var delete = 1u;
        if (!SetFileInformationByHandle(file, 4 /* FileDispositionInfo */, ref delete, 4))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not mark the held object for removal.");
    }

    /// <summary>
    /// Opens <paramref name="leaf"/> relative to the held folder inside this transaction, never
    /// following a link and never opening a folder.
    /// </summary>
    internal SafeFileHandle OpenHeldChild(SafeFileHandle directory, string leaf, uint access)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var previous = RtlGetCurrentTransaction();
        if (!RtlSetCurrentTransaction(_transaction.DangerousGetHandle()))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not enter the file transaction.");
        try
        {
            // FILE_NON_DIRECTORY_FILE | FILE_OPEN_REPARSE_POINT; share reading and deletion only.
            return NtFile.OpenOrThrow(directory, leaf, access, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                NtFile.FILE_OPEN, 0x00200040u, "Open the held file in its transaction");
        }
        finally
        {
            RtlSetCurrentTransaction(previous);
        }
    }

    /// <summary>Opens an existing path inside this transaction, never following a link.</summary>
    /// <summary>The transaction's own identifier, as the kernel transaction manager knows it.</summary>
    internal Guid Id
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!GetTransactionId(_transaction, out var id))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not read the file transaction's identifier.");
            return id;
        }
    }

    /// <summary>
    /// Opens a name (or a stream of it) below the held folder inside the transaction with the given
    /// disposition, returning the NT status; on failure the handle is an invalid one, safe to dispose.
    /// </summary>
    internal SafeFileHandle TryOpenHeldChild(SafeFileHandle directory, string leaf, uint access, uint disposition, out int status)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var previous = RtlGetCurrentTransaction();
        if (!RtlSetCurrentTransaction(_transaction.DangerousGetHandle()))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows could not enter the file transaction.");
        try
        {
            status = NtFile.TryOpen(directory, leaf, access, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                disposition, 0x00200040u, out var handle);
            return handle;
        }
        finally
        {
            RtlSetCurrentTransaction(previous);
        }
    }

    internal SafeFileHandle OpenExisting(string path, uint access, uint share, string operation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT.
        var handle = CreateFileTransacted(path, access, share, 0, 3, 0x00200000, 0, _transaction, 0, 0);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error, operation + ": " + new Win32Exception(error).Message);
        }
        return handle;
    }

    /// <summary>
    /// Holds <paramref name="source"/> open in a new transaction, so its contents and EFS state
    /// cannot change until the returned transaction is disposed. The transacted handle must be the
    /// same object and still carry no EFS protection.
    /// </summary>
    internal static WindowsFileTransaction PinSource(SafeFileHandle source, string refusal)
    {
        var transaction = new WindowsFileTransaction("LanteZo held input");
        try
        {
            // GENERIC_READ | SYNCHRONIZE, shared for reading only.
            var pinned = transaction.OpenExisting(HeldPath(source), 0x80100000u, NtFile.FILE_SHARE_READ, "Hold the input");
            transaction._pins.Add(pinned);
            if (ProtectedHexFile.Identity(pinned) != ProtectedHexFile.Identity(source))
                throw new IOException("The input was replaced while LanteZo held it.");
            ArchiveOuterEfs.RequireClear(pinned, refusal);
            return transaction;
        }
        catch
        {
            transaction.Dispose();
            throw;
        }
    }

    /// <summary>Commits every change of the transaction; <paramref name="failure"/> is the text when
    /// Windows cannot confirm it.</summary>
    internal void Commit(string failure)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!CommitTransaction(_transaction))
            throw new IOException(failure, new Win32Exception(Marshal.GetLastPInvokeError()));
        _committed = true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var pin in _pins) pin.Dispose();
        // An uncommitted transaction is rolled back explicitly before its handle closes.
        if (!_committed) RollbackTransaction(_transaction);
        _transaction.Dispose();
    }

    [DllImport("ktmw32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateTransaction(nint attributes, nint uow, uint options, uint isolationLevel,
        uint isolationFlags, uint timeout, string description);
    [DllImport("ktmw32.dll", SetLastError = true)]
    private static extern bool GetTransactionId(SafeFileHandle transaction, out Guid id);
    [DllImport("ktmw32.dll", SetLastError = true)]
    private static extern bool CommitTransaction(SafeFileHandle transaction);
    [DllImport("ktmw32.dll", SetLastError = true)]
    private static extern bool RollbackTransaction(SafeFileHandle transaction);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileTransactedW")]
    private static extern SafeFileHandle CreateFileTransacted(string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template, SafeFileHandle transaction, nint miniVersion, nint extended);
    [DllImport("ntdll.dll")]
    private static extern nint RtlGetCurrentTransaction();
    [DllImport("ntdll.dll")]
    private static extern bool RtlSetCurrentTransaction(nint transaction);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandleW")]
    private static extern int GetFinalPathNameByHandle(SafeFileHandle file, char[] path, int length, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref uint information, int length);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumeInformationByHandleW")]
    private static extern bool GetVolumeInformationByHandle(SafeFileHandle file, char[]? name, int nameLength,
        out uint serial, out uint maximumComponent, out uint flags, char[]? fileSystem, int fileSystemLength);
}
