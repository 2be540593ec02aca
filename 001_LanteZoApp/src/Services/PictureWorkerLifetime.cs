using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace LanteZo.App.Services;

/// <summary>
/// Owns the production picture helper's optional inherited lifetime anchor.
/// The parent writer stays open through helper startup; if it later closes or
/// becomes transport-broken before clean Dispose observed that resume, the
/// helper ends immediately without publishing a result.
/// </summary>
internal sealed class PictureWorkerLifetime : IDisposable
{
    internal const string EnvironmentName = "LANTEZO_PICTURE_PARENT_PIPE";
    private readonly Stream _input;
    private readonly Action _endProcess;
    /// <summary>
    /// 0 while observing, 1 after Dispose, 2 once the observer has decided to end the process; the
    /// state leaves 0 at most once.
    /// </summary>
    private int _state;
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Completion => _stopped.Task;

    internal PictureWorkerLifetime(Stream input, Action endProcess)
    {
        _input = input;
        _endProcess = endProcess;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Background, so the observer never keeps the helper alive; ready is set only once the
        // thread is actually running.
        var thread = new Thread(() => { ready.SetResult(); Observe(); })
        {
            IsBackground = true,
            Name = "LanteZo picture parent lifetime"
        };
        try
        {
            thread.Start();
            // The anonymous pipe buffer means the parent's lifetime write cannot
            // block even if this helper is delayed before first reading. The
            // synchronous handoff prevents an orphan from starting image work.
            ready.Task.GetAwaiter().GetResult();
        }
        catch
        {
            // Nothing selected this ownership path. Do not retain or silently
            // accept the non-Windows carrier if the thread never exists.
            _input.Dispose();
            throw;
        }
    }

    internal static PictureWorkerLifetime? Start()
    {
        // Windows uses job + pipe ownership elsewhere. Leave the handle visible
        // for the existing Windows argument path; never trust this carrier there.
        if (OperatingSystem.IsWindows()) return null;
        var handle = Environment.GetEnvironmentVariable(EnvironmentName);
        // Cleared before use so processes started later by this helper do not inherit the
        // descriptor number.
        Environment.SetEnvironmentVariable(EnvironmentName, null);
        // Non-production and text-decoder probes still use an undisposed
        // parent object. Production has no legitimate work without this file.
        if (handle is null) return null;
        return new PictureWorkerLifetime(Open(handle), () => ExitImmediately(3));
    }

    /// <summary>
    /// Opens only a non-negative inherited anonymous-pipe descriptor. The
    /// parent continues to own its descriptor; Stream owns this helper's
    /// separate file-descriptor handle and closes it when the lifetime ends.
    /// </summary>
    internal static Stream Open(string handle)
    {
        // NumberStyles.None accepts digits only, so signs, spaces and values beyond int all fail
        // here.
        if (!int.TryParse(handle, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int rawHandle) ||
            rawHandle < 0)
            throw new IOException("The picture decoder parent lifetime pipe is invalid.");
        try
        {
            return new AnonymousPipeClientStream(PipeDirection.In, handle);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            throw new IOException("The picture decoder parent lifetime pipe could not be opened.", ex);
        }
    }

    private void Observe()
    {
        try
        {
            // Any return from ReadByte counts as the parent going away unless Dispose ran first.
            // That includes a received byte, EOF or a failure.
            try { _ = _input.ReadByte(); }
            // EOF/ReadFile failure means the parent cannot deliver a clean
            // resume reason. Do not depend on input.Close(), which can block.
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            // Only the 0 to 2 transition ends the process, so a pipe close after Dispose is
            // ignored.
            if (Interlocked.CompareExchange(ref _state, 2, 0) == 0) _endProcess();
        }
        finally
        {
            _input.Dispose();
            _stopped.TrySetResult();
        }
    }

    public void Dispose() => Interlocked.Exchange(ref _state, 1);

    /// <summary>
    /// _exit skips managed shutdown, finally blocks and atexit handlers, and the process ends with
    /// the given status.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "_exit", ExactSpelling = true)]
    private static extern void ExitImmediately(int status);
}
