using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Analysis;

/// <summary>
/// One native descriptor (or directory stream) that analysis owns, with the process-wide handle
/// reservation it counts against. Only CloseChecked confirms that the native close succeeded.
/// </summary>
public sealed partial class AnalysisNativeHandle : SafeHandle
{
    private IDisposable? _reservation;
    private readonly Func<IntPtr, bool>? _nativeClose;
    private readonly bool _directoryStream;
    private int _closeError;
    private bool _released;

    private AnalysisNativeHandle(IntPtr handle, IDisposable? reservation, Func<IntPtr, bool>? nativeClose, bool directoryStream)
        : base(new IntPtr(-1), true)
    {
        SetHandle(handle);
        _reservation = reservation;
        _nativeClose = nativeClose;
        _directoryStream = directoryStream;
    }

    public override bool IsInvalid => handle == new IntPtr(-1) || (_directoryStream && handle == IntPtr.Zero);

    /// <summary>Owns a Unix file descriptor; <paramref name="nativeClose"/> replaces close(2) when given.</summary>
    internal static AnalysisNativeHandle UnixFile(int descriptor, IDisposable reservation, Func<IntPtr, bool>? nativeClose = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(descriptor);
        ArgumentNullException.ThrowIfNull(reservation);
        return new(new IntPtr(descriptor), reservation, nativeClose, false);
    }

    /// <summary>
    /// Hands this descriptor to the directory stream fdopendir made of it. The stream now owns the
    /// descriptor and the reservation; closing it runs closedir.
    /// </summary>
    internal AnalysisNativeHandle TransferToDirectory(IntPtr stream)
    {
        if (stream == IntPtr.Zero) throw new ArgumentException("A directory stream is required.", nameof(stream));
        var reservation = Interlocked.Exchange(ref _reservation, null) ?? throw new ObjectDisposedException(nameof(AnalysisNativeHandle));
        // The descriptor belongs to the stream from here, so this handle must never close it.
        SetHandleAsInvalid();
        return new(stream, reservation, null, true);
    }

    /// <summary>A non-owning view of the descriptor, valid while the returned pin is held.</summary>
    internal Pin BorrowFile()
    {
        bool added = false;
        DangerousAddRef(ref added);
        return new Pin(this, new SafeFileHandle(DangerousGetHandle(), false));
    }

    /// <summary>A stream over the descriptor that leaves it open when the stream is disposed.</summary>
    internal FileStream OpenStream(FileAccess access, int bufferSize) =>
        new(new SafeFileHandle(DangerousGetHandle(), false), access, bufferSize);

    /// <summary>Closes the handle and throws when the native close could not be confirmed.</summary>
    internal void CloseChecked()
    {
        if (_released) return;
        Dispose();
        if (!_released && !IsInvalid && !IsClosed)
            throw new IOException("A native analysis handle is still in use and was not closed.");
        if (_closeError != 0)
            throw new IOException("A native analysis handle could not be closed.", new System.ComponentModel.Win32Exception(_closeError));
    }

    /// <summary>
    /// Closes every owner in order; all are attempted even after a failure. A native handle is
    /// closed with CloseChecked, any other owner through its own Dispose.
    /// </summary>
    internal static void CloseAll(IEnumerable<IDisposable> handles)
    {
        List<Exception>? failures = null;
        foreach (var item in handles)
        {
            try
            {
                if (item is AnalysisNativeHandle native) native.CloseChecked();
                else item.Dispose();
            }
            catch (Exception failure) { (failures ??= []).Add(failure); }
        }
        if (failures is not null) throw new AggregateException(failures);
    }

    protected override bool ReleaseHandle()
    {
        bool closed;
        if (_directoryStream) closed = CloseDir(handle) == 0;
        else if (_nativeClose is not null) closed = _nativeClose(handle);
        else closed = CloseDescriptor(checked((int)handle)) == 0;
        if (!closed) _closeError = Math.Max(1, Marshal.GetLastPInvokeError());
        _released = true;
        Interlocked.Exchange(ref _reservation, null)?.Dispose();
        return closed;
    }

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    private static partial int CloseDescriptor(int fd);

    [LibraryImport("libc", EntryPoint = "closedir", SetLastError = true)]
    private static partial int CloseDir(IntPtr stream);

    /// <summary>Keeps the owner referenced while <see cref="View"/> is used.</summary>
    internal sealed class Pin(AnalysisNativeHandle owner, SafeFileHandle view) : IDisposable
    {
        private AnalysisNativeHandle? _owner = owner;
        public SafeFileHandle View { get; } = view;
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.DangerousRelease();
    }
}

/// <summary>
/// The process-wide budget of native handles analysis may hold at once
/// (<see cref="AnalysisLimits.NativeHandles"/>). Each reservation is released exactly once.
/// </summary>
public static class AnalysisNativeHandles
{
    private static int s_held;

    /// <summary>Reserves one handle, or throws when the whole budget is in use.</summary>
    public static IDisposable Acquire()
    {
        while (true)
        {
            int held = Volatile.Read(ref s_held);
            if (held >= AnalysisLimits.NativeHandles)
                throw new IOException("Analysis already holds its limit of " + AnalysisLimits.NativeHandles + " native handles.");
            if (Interlocked.CompareExchange(ref s_held, held + 1, held) == held) return new Reservation();
        }
    }

    internal static int Held => Volatile.Read(ref s_held);

    private sealed class Reservation : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Decrement(ref s_held);
        }
    }
}
