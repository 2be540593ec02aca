using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Linux;

/// <summary>Runs extraction with cancellation on a granted side descriptor and stream IO on descriptor 0/1.</summary>
internal static class LinuxArchiveGuestTransport
{
    private const int ControlDescriptor = 3;
    private const int InputDescriptor = 0;
    private const int OutputDescriptor = 1;
    private const int CancelFrame = 1;

    /// <summary>
    /// Returns the action's result, or 0 after a requested cancellation. Either becomes 64 when the
    /// control byte was not the cancel frame.
    /// </summary>
    internal static int Run(Stream diagnostics, Func<Stream, Stream, CancellationToken, int> action)
    {
        var cancellation = new CancellationTokenSource();
        int malformed = 0;
        // Preserve normal stream EOF/errors for a well-formed peer. Any status byte other than the reserved
        // cancellation marker is teardown without reading more data and is rejected after the action exits.
        new Thread(() =>
        {
            using FileStream channel = new(new SafeFileHandle(ControlDescriptor, ownsHandle: false), FileAccess.Read, 1);
            // End of stream reads as -1 and is also marked malformed.
            try { if (channel.ReadByte() != CancelFrame) Interlocked.Exchange(ref malformed, 1); }
            catch (IOException) { Interlocked.Exchange(ref malformed, 1); }
            // Cancels on every outcome, so a malformed or closed control stream still stops the
            // action.
            cancellation.Cancel();
        })
        { IsBackground = true, Name = "LanteZo guest cancellation" }.Start();
        // ownsHandle false leaves the descriptors open after disposal. A buffer size of 1 disables
        // FileStream buffering, so nothing is read ahead or held back.
        FileStream input = new(new SafeFileHandle(InputDescriptor, ownsHandle: false), FileAccess.Read, 1);
        FileStream output = new(new SafeFileHandle(OutputDescriptor, ownsHandle: false), FileAccess.Write, bufferSize: 1);
        using ArchiveWorkerTransport transport = new(input, output, cancellation.Token);
        try
        {
            int result = action(transport.Input, transport.Output, cancellation.Token);
            return Volatile.Read(ref malformed) == 0 ? result : 64;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The when filter lets cancellations from other sources propagate unchanged.
            diagnostics.Write("LANTEZO_GUEST_CANCELED\n"u8);
            diagnostics.Flush();
            return Volatile.Read(ref malformed) == 0 ? 0 : 64;
        }
    }
}
