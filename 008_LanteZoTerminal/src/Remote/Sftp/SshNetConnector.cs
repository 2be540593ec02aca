using System.Diagnostics;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using SshNet.Agent;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// SFTP through SSH.NET. The host key is checked before anything is sent; password sign-in asks
/// the password only after the key is trusted (a first connection without a secret settles the
/// key), and agent sign-in offers the SSH agent's keys alone.
/// </summary>
public sealed class SshNetConnector : ISftpConnector
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    public IRemoteSession Connect(RemoteProfile profile, RemoteSignIn signIn, CancellationToken ct)
    {
        if (profile.Auth == "agent")
        {
            var socket = signIn.AgentSocket ?? throw new RemoteSignInException(
                "No SSH agent is reachable: SSH_AUTH_SOCK is not set.", false);
            IPrivateKeySource[] keys;
            try { keys = [.. new SshAgent(socket, ConnectTimeout).RequestIdentities()]; }
            catch (Exception ex) when (ex is IOException or SocketException or SshException or UnauthorizedAccessException)
            { throw new RemoteSignInException("The SSH agent could not be asked for keys: " + ex.Message, false, ex); }
            if (keys.Length == 0) throw new RemoteSignInException("The SSH agent holds no keys.", false);
            return Open(profile, signIn, ct, new PrivateKeyAuthenticationMethod(profile.User, keys));
        }
        if (!signIn.HasSecret && !signIn.Retry)
        {
            // Settles the host key before the password is asked. A server that lets the user in
            // without any secret gives a session at once.
            try { return Open(profile, signIn, ct, new NoneAuthenticationMethod(profile.User)); }
            catch (RemoteSignInException ex) when (ex.SecretRejected) { }
        }
        var password = signIn.Password();
        var keyboard = new KeyboardInteractiveAuthenticationMethod(profile.User);
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            // A lone hidden prompt is the password prompt; anything else is asked as it is.
            if (e.Prompts.Count() == 1 && !e.Prompts.First().IsEchoed)
            {
                e.Prompts.First().Response = password;
                return;
            }
            var prompts = e.Prompts.ToArray();
            var replies = signIn.AnswerPrompts(e.Instruction ?? "", [.. prompts.Select(p => (p.Request, p.IsEchoed))]);
            for (var index = 0; index < prompts.Length && index < replies.Count; index++)
                prompts[index].Response = replies[index];
        };
        return Open(profile, signIn, ct, new PasswordAuthenticationMethod(profile.User, password), keyboard);
    }

    private static SshNetSession Open(RemoteProfile profile, RemoteSignIn signIn, CancellationToken ct,
        params AuthenticationMethod[] methods)
    {
        var info = new ConnectionInfo(profile.Host, profile.Port, profile.User, methods) { Timeout = ConnectTimeout };
        var client = new SftpClient(info);
        bool? trusted = null;
        var answering = TimeSpan.Zero;
        client.HostKeyReceived += (_, e) =>
        {
            var asked = Stopwatch.GetTimestamp();
            trusted = signIn.TrustHostKey(e.HostKeyName, e.HostKey);
            answering = Stopwatch.GetElapsedTime(asked);
            e.CanTrust = trusted.Value;
        };
        var started = Stopwatch.GetTimestamp();
        try
        {
            client.ConnectAsync(ct).GetAwaiter().GetResult();
            return new SshNetSession(profile, client);
        }
        catch (Exception ex)
        {
            client.Dispose();
            if (ex is OperationCanceledException || ex is RemoteSignInException) throw;
            // SSH.NET raises HostKeyReceived within the key exchange, which it waits for within ConnectionInfo.Timeout
            // as it stood when the wait began, so the host-key question used up the time-out while it waited for the
            // user. A connection that timed out only through that wait is made again; the trusted key is not asked again.
            if (ex is SshOperationTimeoutException && trusted == true && Stopwatch.GetElapsedTime(started) - answering < ConnectTimeout)
                return Open(profile, signIn, ct, methods);
            if (trusted == false)
                throw new RemoteSignInException("The server's host key was not trusted; nothing was sent to it.", false, ex);
            if (ex is SshAuthenticationException)
                throw new RemoteSignInException("The server refused the sign-in: " + ex.Message, true, ex);
            if (ex is SshException or SocketException or IOException or TimeoutException or ProxyException)
                throw new IOException("Could not connect to " + profile.Display + ": " + ex.Message, ex);
            throw;
        }
    }
}

/// <summary>A connected SFTP client behind <see cref="IRemoteSession"/>.</summary>
internal sealed class SshNetSession(RemoteProfile profile, SftpClient client) : IRemoteSession
{
    public RemoteProfile Profile => profile;

    public bool IsConnected => client.IsConnected;

    public string Home { get; } = client.WorkingDirectory;

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct) => Call(path, () =>
    {
        var entries = new List<RemoteEntry>();
        foreach (var file in client.ListDirectory(Target(path)))
        {
            ct.ThrowIfCancellationRequested();
            if (file.Name is "." or "..") continue;
            entries.Add(Entry(file.Name, file.Attributes));
        }
        return entries;
    });

    public RemoteEntry? Stat(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        try { return Entry(RemotePath.Name(Target(path)), client.GetAttributes(Target(path))); }
        catch (SftpPathNotFoundException) { return null; }
    });

    public Stream OpenRead(string path, long offset, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        var stream = client.Open(Target(path), FileMode.Open, FileAccess.Read);
        if (offset > 0) stream.Seek(offset, SeekOrigin.Begin);
        return (Stream)stream;
    });

    public Stream OpenWrite(string path, bool createNew, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        return (Stream)client.Open(Target(path), createNew ? FileMode.CreateNew : FileMode.Create, FileAccess.Write);
    });

    public void CreateDirectory(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        if (client.Exists(Target(path))) throw new IOException("An item named " + RemotePath.Name(path) + " is already there.");
        client.CreateDirectory(Target(path));
        return true;
    });

    public void Rename(string from, string to, bool replace, CancellationToken ct) => Call(from, () =>
    {
        ct.ThrowIfCancellationRequested();
        if (!replace && Stat(to, ct) is not null) throw new IOException("An item named " + RemotePath.Name(to) + " is already there.");
        // The POSIX rename replaces an existing file in one step where the server offers it.
        client.RenameFile(Target(from), Target(to), replace);
        return true;
    });

    public void DeleteFile(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        client.DeleteFile(Target(path));
        return true;
    });

    public void DeleteDirectory(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        client.DeleteDirectory(Target(path));
        return true;
    });

    public void SetModified(string path, DateTime modifiedUtc, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        client.SetLastWriteTimeUtc(Target(path), modifiedUtc);
        return true;
    });

    public void Dispose()
    {
        try { if (client.IsConnected) client.Disconnect(); }
        catch (Exception ex) when (ex is SshException or IOException or SocketException or ObjectDisposedException) { }
        client.Dispose();
    }

    /// <summary>"" is the start folder; SSH.NET takes relative paths from it as well.</summary>
    private string Target(string path) => path.Length == 0 ? Home : path;

    private static RemoteEntry Entry(string name, Renci.SshNet.Sftp.SftpFileAttributes attributes) => new(name,
        attributes.IsSymbolicLink ? RemoteEntryKind.Link : attributes.IsDirectory ? RemoteEntryKind.Directory
            : attributes.IsRegularFile ? RemoteEntryKind.File : RemoteEntryKind.Other,
        attributes.Size, attributes.LastWriteTimeUtc);

    /// <summary>Turns the client's errors into the IO errors the callers handle.</summary>
    private T Call<T>(string path, Func<T> action)
    {
        try { return action(); }
        catch (SftpPathNotFoundException ex) { throw new FileNotFoundException("Not found on the server: " + path, path, ex); }
        catch (SftpPermissionDeniedException ex) { throw new UnauthorizedAccessException("The server denied access to " + path + ".", ex); }
        catch (SshConnectionException ex) { throw new IOException("The connection to " + profile.Display + " was lost: " + ex.Message, ex); }
        catch (SshException ex) { throw new IOException(ex.Message + " (" + path + ")", ex); }
        catch (SocketException ex) { throw new IOException("The connection to " + profile.Display + " failed: " + ex.Message, ex); }
    }
}
