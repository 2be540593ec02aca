/*
 * Connects to FTP servers and serves remote file operations over one signed-in control connection.
 * Connect picks the encryption from the profile's protocol and asks consent before plain FTP. With
 * TLS it waits to ask for the password until the control connection's certificate is accepted, and
 * records that certificate's SHA-256. Every connection error leaves as a sign-in exception or an
 * IOException. FtpSession takes one lock for every command on the control client. Each transfer
 * stream gets a fresh client bound to the recorded hash, and TransferStream disconnects that
 * client when the stream closes.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using FluentFTP.Exceptions;
using LanteZo.Remote.Sftp;

namespace LanteZo.Remote.Ftp;

/// <summary>
/// FTP through FluentFTP: "ftpes" upgrades with AUTH TLS, "ftps" speaks TLS from the first byte,
/// "ftp" sends everything in the clear and needs the user's consent first. With TLS the password
/// is asked only once the certificate is trusted, and data connections must show the same one.
/// </summary>
public sealed class FluentFtpConnector : ISftpConnector
{
    public IRemoteSession Connect(RemoteProfile profile, RemoteSignIn signIn, CancellationToken ct)
    {
        // Any protocol other than "ftps" or "ftpes", including "ftp", connects without encryption.
        var encryption = profile.Protocol switch
        {
            "ftps" => FtpEncryptionMode.Implicit,
            "ftpes" => FtpEncryptionMode.Explicit,
            _ => FtpEncryptionMode.None,
        };
        // Consent is checked before any client exists, so declining sends nothing to the server.
        if (encryption == FtpEncryptionMode.None && !signIn.AllowUnencrypted())
            throw new RemoteSignInException("Unencrypted FTP was declined; nothing was sent.", false);
        if (profile.Auth == "agent")
            throw new RemoteSignInException("FTP servers take a password; SSH agent sign-in is for sftp only.", false);
        // With TLS the password starts empty and the certificate handler fills it in; without TLS
        // no certificate event comes, so the password is asked here.
        var credentials = new NetworkCredential(profile.User, encryption == FtpEncryptionMode.None ? signIn.Password() : "");
        // The hash of the first accepted certificate; it stays null until a certificate is
        // trusted, and the session later binds transfer connections to it.
        string? certificate = null;
        // Stays null until the user has judged a certificate and becomes false on refusal; the
        // catch uses it to tell distrust from other failures.
        bool? trusted = null;
        var client = FtpSession.NewClient(profile, encryption, credentials);
        // The first certificate goes to the user. Every later validation on this client must show
        // a certificate with the same SHA-256.
        client.ValidateCertificate += (_, e) =>
        {
            // The control connection's certificate is judged once; the password is asked after it.
            if (certificate is not null) { e.Accept = FtpSession.Same(e.Certificate, certificate); return; }
            // One assignment stores the user's answer both for the client and for the error
            // mapping below.
            trusted = e.Accept = signIn.TrustCertificate(e.Certificate, e.Chain, e.PolicyErrors);
            if (!e.Accept) return;
            certificate = FtpSession.Sha256(e.Certificate);
            // The password is written into the credential object the client was created with, so
            // it is only requested after trust is given.
            credentials.Password = signIn.Password();
        };
        try
        {
            // Cancellation is checked only before connecting; Connect itself is not given the
            // token.
            ct.ThrowIfCancellationRequested();
            client.Connect();
            // The session keeps the credentials and the certificate hash so it can open transfer
            // connections later.
            return new FtpSession(profile, client, encryption, credentials, certificate);
        }
        catch (Exception ex)
        {
            // The client is disposed on every failure before the exception is mapped.
            client.Dispose();
            // Cancellation and sign-in exceptions from the callbacks pass through unchanged.
            if (ex is OperationCanceledException || ex is RemoteSignInException) throw;
            // A refusal by the user, or a TLS failure before any certificate was accepted, is
            // reported as distrust; in both cases the password was never requested.
            if (trusted == false || ex is AuthenticationException && certificate is null)
                throw new RemoteSignInException("The server's certificate was not trusted; nothing was sent to it.", false, ex);
            // The server rejected the user name or password.
            if (ex is FtpAuthenticationException)
                throw new RemoteSignInException("The server refused the sign-in: " + ex.Message, true, ex);
            // Network, protocol and TLS failures become an IOException that names the profile; any
            // other exception is rethrown as is.
            if (ex is FtpException or IOException or System.Net.Sockets.SocketException or TimeoutException or AuthenticationException)
                throw new IOException("Could not connect to " + profile.Display + ": " + ex.Message, ex);
            throw;
        }
    }
}

/// <summary>
/// A signed-in FTP control connection. Commands are serialised on it; each transfer stream gets a
/// connection of its own, signed in with the same password and bound to the same certificate.
/// </summary>
internal sealed class FtpSession : IRemoteSession
{
    /// <summary>
    /// Guards _client; every command on the control connection runs under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly FtpClient _client;
    private readonly FtpEncryptionMode _encryption;
    private readonly NetworkCredential _credentials;
    /// <summary>
    /// Null for plain FTP; otherwise the uppercase hex SHA-256 of the control connection's
    /// certificate.
    /// </summary>
    private readonly string? _certificate;

    internal FtpSession(RemoteProfile profile, FtpClient client, FtpEncryptionMode encryption,
        NetworkCredential credentials, string? certificate)
    {
        Profile = profile;
        _client = client;
        _encryption = encryption;
        _credentials = credentials;
        _certificate = certificate;
        // Read once from the server's working directory after sign-in; Target uses it for empty
        // paths.
        Home = client.GetWorkingDirectory();
    }

    public RemoteProfile Profile { get; }

    public bool IsConnected { get { lock (_gate) return _client.IsConnected; } }

    public string Home { get; }

    internal static FtpClient NewClient(RemoteProfile profile, FtpEncryptionMode encryption, NetworkCredential credentials)
    {
        var client = new FtpClient(profile.Host, credentials, profile.Port);
        client.Config.EncryptionMode = encryption;
        // Data connections are encrypted exactly when the control connection is.
        client.Config.DataConnectionEncryption = encryption != FtpEncryptionMode.None;
        // Leaves the ValidateCertificate handlers to decide; no certificate is accepted by
        // default.
        client.Config.ValidateAnyCertificate = false;
        client.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
        // 30000 ms, that is 30 seconds, to open a connection.
        client.Config.ConnectTimeout = 30000;
        return client;
    }

    /// <summary>
    /// Hashes the certificate's raw DER bytes and gives uppercase hex, 64 characters.
    /// </summary>
    internal static string Sha256(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>
    /// The comparison ignores case, so stored hex of either case matches.
    /// </summary>
    internal static bool Same(X509Certificate certificate, string sha256) =>
        string.Equals(Sha256(certificate), sha256, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        FtpListItem[] items;
        // Only the listing call holds the lock. The "." and ".." entries some servers return are
        // dropped afterwards.
        lock (_gate) items = _client.GetListing(Target(path), FtpListOption.AllFiles);
        return items.Where(item => item.Name is not ("." or "..")).Select(Entry).ToList();
    });

    public RemoteEntry? Stat(string path, CancellationToken ct)
    {
        // FTP has no lstat: the parent's listing tells what the name is.
        var trimmed = RemotePath.Trim(path);
        // A path with no parent, the root, is reported as a directory of unknown size (-1) without
        // asking the server.
        if (RemotePath.Parent(trimmed) is not { } parent)
            return new RemoteEntry(trimmed, RemoteEntryKind.Directory, -1, default);
        var name = RemotePath.Name(trimmed);
        // Null when the parent's listing lacks the name, or when the parent cannot be listed (a
        // 550 becomes FileNotFoundException in Call). The name comparison is case-sensitive.
        try { return List(parent, ct).FirstOrDefault(entry => entry.Name == name); }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>
    /// Transfer opens a separate client, so a read never holds the control connection's lock;
    /// offset starts the download part way into the file.
    /// </summary>
    public Stream OpenRead(string path, long offset, CancellationToken ct) =>
        Transfer(path, ct, client => client.OpenRead(Target(path), FtpDataType.Binary, offset, false));

    public Stream OpenWrite(string path, bool createNew, CancellationToken ct)
    {
        // With createNew, any existing item of that name, file or folder, is refused before a
        // connection is opened.
        if (createNew && Stat(path, ct) is not null)
            throw new IOException("An item named " + RemotePath.Name(path) + " is already there.");
        return Transfer(path, ct, client => client.OpenWrite(Target(path), FtpDataType.Binary, false));
    }

    public void CreateDirectory(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        // Any existing item is refused before MKD is sent.
        if (Stat(path, ct) is not null) throw new IOException("An item named " + RemotePath.Name(path) + " is already there.");
        // Reply turns any unsuccessful reply into an IOException that names the path.
        lock (_gate) Reply(_client.Execute("MKD " + Target(path)), path);
        return true;
    });

    public void Rename(string from, string to, bool replace, CancellationToken ct) => Call(from, () =>
    {
        ct.ThrowIfCancellationRequested();
        var existing = Stat(to, ct);
        // Replace may overwrite a file or link but never a directory; without replace any existing
        // target is refused.
        if (existing is not null && (!replace || existing.Kind == RemoteEntryKind.Directory))
            throw new IOException("An item named " + RemotePath.Name(to) + " is already there.");
        lock (_gate) _client.Rename(Target(from), Target(to));
        return true;
    });

    public void DeleteFile(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate) Reply(_client.Execute("DELE " + Target(path)), path);
        return true;
    });

    public void DeleteDirectory(string path, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        // RMD removes only an empty folder, unlike the client's recursive delete.
        lock (_gate) Reply(_client.Execute("RMD " + Target(path)), path);
        return true;
    });

    public void SetModified(string path, DateTime modifiedUtc, CancellationToken ct) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        // The time is marked as UTC before it is sent, whatever Kind the caller passed.
        lock (_gate) _client.SetModifiedTime(Target(path), DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc));
        return true;
    });

    public void Dispose()
    {
        lock (_gate)
        {
            // Disconnect errors are ignored so Dispose always reaches the client's own Dispose.
            try { if (_client.IsConnected) _client.Disconnect(); }
            catch (Exception ex) when (ex is FtpException or IOException or System.Net.Sockets.SocketException or ObjectDisposedException) { }
            _client.Dispose();
        }
    }

    /// <summary>
    /// An empty path means the home folder read at sign-in.
    /// </summary>
    private string Target(string path) => path.Length == 0 ? Home : path;

    /// <summary>
    /// Directories get size -1, and a Modified of DateTime.MinValue (no time from the server)
    /// becomes default; other times are marked UTC.
    /// </summary>
    private static RemoteEntry Entry(FtpListItem item) => new(item.Name,
        item.Type switch
        {
            FtpObjectType.Directory => RemoteEntryKind.Directory,
            FtpObjectType.Link => RemoteEntryKind.Link,
            FtpObjectType.File => RemoteEntryKind.File,
            _ => RemoteEntryKind.Other,
        },
        item.Type == FtpObjectType.Directory ? -1 : item.Size,
        item.Modified == DateTime.MinValue ? default : DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc))
    {
        LinkTarget = item.LinkTarget
    };

    private static void Reply(FtpReply reply, string path)
    {
        if (reply.Success) return;
        // 550 and 553 replies are worded as a refusal; other failing codes are reported with their
        // code.
        if (reply.Code is "550" or "553")
            throw new IOException("The server refused " + path + ": " + reply.Message);
        throw new IOException(reply.Code + " " + reply.Message + " (" + path + ")");
    }

    /// <summary>A stream on a connection of its own, closed with the stream.</summary>
    private Stream Transfer(string path, CancellationToken ct, Func<FtpClient, Stream> open) => Call(path, () =>
    {
        ct.ThrowIfCancellationRequested();
        // A new client per transfer reuses the session's credential object and encryption, so each
        // stream has a data connection of its own.
        var client = NewClient(Profile, _encryption, _credentials);
        if (_certificate is { } pinned)
            client.ValidateCertificate += (_, e) => e.Accept = Same(e.Certificate, pinned);
        try
        {
            client.Connect();
            // From here on the TransferStream owns the client and disposes it.
            return (Stream)new TransferStream(open(client), client);
        }
        catch
        {
            // If connecting or opening fails, the new client is disposed before the error goes on
            // to Call.
            client.Dispose();
            throw;
        }
    });

    /// <summary>
    /// A 550 becomes FileNotFoundException, which Stat relies on to report a missing item as null.
    /// Other FluentFTP, socket and timeout errors become IOException; anything else passes through.
    /// </summary>
    private T Call<T>(string path, Func<T> action)
    {
        try { return action(); }
        catch (FtpCommandException ex) when (ex.CompletionCode is "550")
        { throw new FileNotFoundException("Not found or not allowed on the server: " + path + " (" + ex.Message + ")", path, ex); }
        catch (FtpException ex) { throw new IOException(ex.Message + " (" + path + ")", ex); }
        catch (System.Net.Sockets.SocketException ex) { throw new IOException("The connection to " + Profile.Display + " failed: " + ex.Message, ex); }
        catch (TimeoutException ex) { throw new IOException("The server did not answer in time (" + path + ").", ex); }
    }

    /// <summary>Wraps a data stream so that closing it also signs its connection out.</summary>
    private sealed class TransferStream(Stream inner, FtpClient client) : Stream
    {
        public override bool CanRead => inner.CanRead;
        /// <summary>
        /// The stream is forward-only: seeking, setting Position and SetLength all throw.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Closing the data stream reads the transfer's final reply; a refused store
                    // surfaces here.
                    inner.Dispose();
                }
                finally
                {
                    // Disconnect errors are swallowed so the client is always disposed, even when
                    // closing the data stream threw.
                    try { if (client.IsConnected) client.Disconnect(); }
                    catch (Exception ex) when (ex is FtpException or IOException or System.Net.Sockets.SocketException) { }
                    client.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
