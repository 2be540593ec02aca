using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>
/// The local pipe between the client and the elevated metadata helper. Its name carries the
/// session nonce; its ACL admits only the requester's logon session. Each side then proves the
/// other end through the pipe itself: the helper checks the client process against the held
/// requester, the client checks the server process against the helper it launched.
/// </summary>
internal static class NtfsMetadataPipe
{
    const int ConnectMilliseconds = 10_000;

    static string Name(string nonce) => "LanteZo.NtfsMetadata." + nonce;

    internal static NamedPipeServerStream CreateServer(string nonce, SecurityIdentifier requesterLogon)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!NtfsMetadataProtocol.ValidNonce(nonce)) throw new ArgumentException("Invalid NTFS metadata session identifier.", nameof(nonce));
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(requesterLogon, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        using (var self = WindowsIdentity.GetCurrent())
            security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        // One instance only, created first: a squatter that created the name earlier makes this fail.
        return NamedPipeServerStreamAcl.Create(Name(nonce), PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    internal static async Task<NtfsMetadataChannel> AcceptAsync(NamedPipeServerStream server, string nonce,
        NtfsMetadataPeer requester, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(ConnectMilliseconds);
        try
        {
            await server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException("The NTFS metadata client did not connect.");
        }
        if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out var clientId))
            throw new IOException("The NTFS metadata client could not be identified.", new Win32Exception(Marshal.GetLastPInvokeError()));
        using (var client = NtfsMetadataPeer.Hold((int)clientId))
        {
            if (!client.SameProcess(requester) || client.Session != requester.Session)
                throw new UnauthorizedAccessException("The NTFS metadata pipe was opened by another process.");
        }
        return new NtfsMetadataChannel(server, nonce, helper: true);
    }

    internal static async Task<NtfsMetadataChannel> ConnectAsync(string nonce, NtfsMetadataPeer helper, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var client = new NamedPipeClientStream(".", Name(nonce), PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await client.ConnectAsync(ConnectMilliseconds, cancellation).ConfigureAwait(false);
            if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverId))
                throw new IOException("The NTFS metadata helper could not be identified.", new Win32Exception(Marshal.GetLastPInvokeError()));
            using (var server = NtfsMetadataPeer.Hold((int)serverId))
            {
                if (!server.SameProcess(helper))
                    throw new UnauthorizedAccessException("The NTFS metadata pipe is served by another process.");
            }
            return new NtfsMetadataChannel(client, nonce, helper: false);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
}
