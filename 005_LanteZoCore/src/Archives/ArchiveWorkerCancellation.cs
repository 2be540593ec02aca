/*
 * Runs a worker action over standard input and output while a background thread watches an
 * inherited anonymous pipe handle for cancellation. The watcher blocks on a one-byte read. End of
 * stream cancels the token; an unexpected byte or pipe error marks the channel malformed and also
 * cancels. Run turns a malformed channel into exit code 64 and a requested cancellation into 0.
 */
using System.Globalization;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

internal sealed class ArchiveWorkerCancellation : IDisposable
{
    internal const string Argument = "--archive-cancellation-handle";
    private readonly AnonymousPipeClientStream pipe;
    private readonly CancellationTokenSource cancellation = new();
    private int disposed, malformed;
    internal CancellationToken Token { get; }
    internal bool Malformed => Volatile.Read(ref malformed) != 0;
    internal static long Parse(string option, string value)
    {
        // Accepts only plain decimal digits in canonical form, so leading zeros, signs and spaces
        // fail, as do values below 3 or above the native integer range.
        if (option != Argument || value.Length > 20 ||
            !long.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long result) ||
            result < 3 || result > nint.MaxValue ||
            value != result.ToString(CultureInfo.InvariantCulture))
            throw new ArgumentException(
                "Invalid archive cancellation handle.");
        return result;
    }
    internal ArchiveWorkerCancellation(long handle)
    {
        // Re-checks the handle through the same string rules before the pipe is opened.
        Parse(Argument, handle.ToString(CultureInfo.InvariantCulture));
        Token = cancellation.Token;
        pipe = new AnonymousPipeClientStream(
            PipeDirection.In,
            handle.ToString(CultureInfo.InvariantCulture));
        new Thread(Observe)
        {
            IsBackground = true,
            Name = "LanteZo archive cancellation"
        }.Start();
    }
    internal static int Run(
        long handle,
        Func<Stream, Stream, CancellationToken, int> action)
    {
        using var context = new ArchiveWorkerCancellation(handle);
        var input = OperatingSystem.IsWindows()
            ? Console.OpenStandardInput()
            : new FileStream(
                new SafeFileHandle(0, false),
                FileAccess.Read,
                1);
        var output = OperatingSystem.IsWindows()
            ? Console.OpenStandardOutput()
            : new FileStream(
                new SafeFileHandle(1, false),
                FileAccess.Write,
                1);
        using var transport = new ArchiveWorkerTransport(
            input,
            output,
            context.Token);
        try
        {
            int result = action(transport.Input, transport.Output, context.Token);
            return context.Malformed ? 64 : result;
        }
        catch (OperationCanceledException)
            when (context.Token.IsCancellationRequested)
        {
            return context.Malformed ? 64 : 0;
        }
    }
    private void Observe()
    {
        try
        {
            if (pipe.ReadByte() != -1)
                Volatile.Write(ref malformed, 1);
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException)
        {
            // Pipe errors after Dispose are treated as shutdown, not as malformed input.
            if (Volatile.Read(ref disposed) == 0)
                Volatile.Write(ref malformed, 1);
        }
        finally
        {
            if (Volatile.Read(ref disposed) == 0) cancellation.Cancel();
            pipe.Dispose();
        }
    }
    /// <summary>
    /// Only sets the flag. The watcher thread still owns and disposes the pipe, and from this point
    /// on it does not cancel the token.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref disposed, 1);
}
