/*
 * Obtains an open descriptor for a device by running the system authopen helper and receiving the
 * descriptor it passes back over a socket pair. Cancellation terminates the helper. If the helper
 * exits without sending a descriptor, the call throws OperationCanceledException.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery.Unix;

internal static class AuthOpen
{
    public static SafeFileHandle Open(string device, CancellationToken ct)
    {
        var (parent, child) = UnixNative.SocketPair();
        int pid;
        try
        {
            // The local copy of the child end is closed in every case, so once the helper exits
            // the receive loop sees end of stream instead of blocking.
            pid = UnixNative.Spawn("/usr/libexec/authopen",
                ["authopen", "-stdoutpipe", device], child, parent);
        }
        catch { UnixNative.Close(parent); throw; }
        finally { UnixNative.Close(child); }
        var descriptors = new List<int>();
        using (ct.Register(() => UnixNative.Terminate(pid)))
        {
            try
            {
                var message = new byte[64];
                // Read until a descriptor arrives or the helper closes its end;
                // cancellation terminates the helper, which ends this receive.
                while (descriptors.Count == 0 && UnixNative.Receive(parent, message, descriptors) > 0);
            }
            finally { UnixNative.Close(parent); }
            UnixNative.Wait(pid);
        }
        foreach (var extra in descriptors.Skip(1)) UnixNative.Close(extra);
        if (descriptors.Count == 0)
        {
            ct.ThrowIfCancellationRequested();
            throw new OperationCanceledException($"Reading {device} was not approved.");
        }
        return new(descriptors[0], true);
    }
}
