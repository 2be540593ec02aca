using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using LanteZo.Remote.Ftp;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// The live connections of one program run, one per profile, opened on first use and reused
/// while they stay connected. Opening asks trust and secrets through the interaction; a rejected
/// password is forgotten and asked again, at most three times.
/// </summary>
public sealed class SftpConnections(
    Func<string, RemoteProfile?> profiles,
    ISftpConnector connector,
    HostKeyTrust hostKeys,
    SessionSecretStore secrets,
    IRemoteInteraction interaction,
    CertificateTrust certificates) : IDisposable
{
    private const int SignInAttempts = 3;
    private readonly ConcurrentDictionary<string, IRemoteSession> _open = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, object> _gates = new(StringComparer.Ordinal);
    // Keys and certificates the user trusted in this run, so that reconnecting does not ask again
    // (also when remembering them in the trust file failed).
    private readonly ConcurrentDictionary<string, byte> _trusted = new(StringComparer.Ordinal);
    private volatile bool _disposed;

    internal HostKeyTrust HostKeys => hostKeys;
    internal CertificateTrust Certificates => certificates;
    internal SessionSecretStore Secrets => secrets;
    internal IRemoteInteraction Interaction => interaction;
    internal ConcurrentDictionary<string, byte> TrustedThisRun => _trusted;

    public RemoteProfile? Profile(string id) => profiles(id);

    /// <summary>The session's start folder, once a connection to the profile was made.</summary>
    public string? Home(string id) => _open.TryGetValue(id, out var session) ? session.Home : null;

    /// <summary>The connected session of a profile, connecting (and signing in) when there is none.</summary>
    public IRemoteSession Open(string id, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var profile = profiles(id) ?? throw new IOException("This server is no longer registered in this session. Open its address again.");
        if (_open.TryGetValue(id, out var live) && live.IsConnected) return live;
        // One connection attempt at a time per profile, so two panels do not ask twice.
        lock (_gates.GetOrAdd(id, _ => new object()))
        {
            if (_open.TryGetValue(id, out live))
            {
                if (live.IsConnected) return live;
                _open.TryRemove(id, out _);
                live.Dispose();
            }
            var session = Connect(profile, ct);
            if (_disposed) { session.Dispose(); throw new ObjectDisposedException(nameof(SftpConnections)); }
            _open[id] = session;
            return session;
        }
    }

    /// <summary>A session of its own for one long transfer, beside the shared one.</summary>
    public IRemoteSession OpenDetached(string id, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var profile = profiles(id) ?? throw new IOException("This server is no longer registered in this session. Open its address again.");
        return Connect(profile, ct);
    }

    private IRemoteSession Connect(RemoteProfile profile, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return connector.Connect(profile, new RemoteSignIn(this, profile, attempt > 1), ct);
            }
            catch (RemoteSignInException ex) when (ex.SecretRejected && profile.Auth == "password")
            {
                secrets.Forget(profile);
                if (attempt == SignInAttempts) throw;
            }
        }
    }

    public void Disconnect(string id)
    {
        if (_open.TryRemove(id, out var session)) session.Dispose();
    }

    public void ForgetSecret(RemoteProfile profile) => secrets.Forget(profile);

    public void Dispose()
    {
        _disposed = true;
        foreach (var id in _open.Keys.ToArray()) Disconnect(id);
        secrets.Dispose();
    }
}

/// <summary>
/// What one connection attempt may ask: host key and certificate trust, the password, the
/// keyboard-interactive answers and consent to plain FTP. Answers that are trusted already are
/// given without a question.
/// </summary>
public sealed class RemoteSignIn
{
    private readonly SftpConnections _connections;
    private readonly RemoteProfile _profile;

    internal RemoteSignIn(SftpConnections connections, RemoteProfile profile, bool retry)
    {
        _connections = connections;
        _profile = profile;
        Retry = retry;
    }

    /// <summary>True when an earlier attempt's secret was refused.</summary>
    public bool Retry { get; }

    /// <summary>The SSH agent socket, for agent sign-in.</summary>
    public string? AgentSocket => Environment.GetEnvironmentVariable("SSH_AUTH_SOCK") is { Length: > 0 } socket ? socket : null;

    /// <summary>A password is known for this session, so it can be sent without asking.</summary>
    public bool HasSecret => _connections.Secrets.TryGet(_profile, out _);

    public bool TrustHostKey(string keyType, byte[] key)
    {
        var check = _connections.HostKeys.Check(_profile.Host, _profile.Port, keyType, key);
        var trust = TrustKey("ssh", check.Fingerprint);
        if (check.Status == HostKeyStatus.Known || _connections.TrustedThisRun.ContainsKey(trust)) return true;
        var decision = _connections.Interaction.DecideHostKey(_profile, check);
        if (decision is HostKeyDecision.AcceptOnce or HostKeyDecision.Remember) _connections.TrustedThisRun.TryAdd(trust, 0);
        if (decision == HostKeyDecision.Remember)
        {
            try { _connections.HostKeys.Remember(check); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _connections.Interaction.Inform(_profile, "The host key is trusted until exit but was not remembered: " + ex.Message); }
        }
        return decision is HostKeyDecision.AcceptOnce or HostKeyDecision.Remember;
    }

    public bool TrustCertificate(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        var check = _connections.Certificates.Check(_profile.Host, _profile.Port, RemoteCertificate.From(certificate, chain, errors));
        var trust = TrustKey("tls", check.Certificate.Sha256);
        if (check.Status == CertificateStatus.Trusted || _connections.TrustedThisRun.ContainsKey(trust)) return true;
        var decision = _connections.Interaction.DecideCertificate(_profile, check);
        if (decision is HostKeyDecision.AcceptOnce or HostKeyDecision.Remember) _connections.TrustedThisRun.TryAdd(trust, 0);
        if (decision == HostKeyDecision.Remember)
        {
            try { _connections.Certificates.Remember(check); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _connections.Interaction.Inform(_profile, "The certificate is trusted until exit but was not remembered: " + ex.Message); }
        }
        return decision is HostKeyDecision.AcceptOnce or HostKeyDecision.Remember;
    }

    /// <summary>The password: the one given earlier in this session, or asked now.</summary>
    public string Password()
    {
        if (_connections.Secrets.TryGet(_profile, out var known)) return known;
        var answer = _connections.Interaction.AskSecret(_profile, new SecretRequest(false, Retry))
            ?? throw new RemoteSignInException("Sign-in was cancelled.", false);
        _connections.Secrets.Remember(_profile, answer.Secret);
        return answer.Secret;
    }

    public IReadOnlyList<string> AnswerPrompts(string instruction, IReadOnlyList<(string Display, bool Visible)> prompts) =>
        _connections.Interaction.AnswerPrompts(_profile, instruction, prompts)
            ?? throw new RemoteSignInException("Sign-in was cancelled.", false);

    public bool AllowUnencrypted() => _connections.Interaction.AllowUnencrypted(_profile);

    private string TrustKey(string kind, string fingerprint) => string.Join('\n', kind, _profile.Host.ToLowerInvariant(),
        _profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), fingerprint);
}
