/*
 * Gives a terminal session access to remote servers and asks the user whenever a connection needs
 * a decision. TerminalRemoteHost builds the connection, provider and interaction objects and keeps
 * registered remote profiles keyed by a hash of protocol, host, port and user, up to 128 of them.
 * TerminalRemoteInteraction handles connection callbacks for host keys, certificates, secrets,
 * prompts and plain FTP by posting a TerminalRemoteQuestion to the owner dispatcher. It then
 * blocks the calling thread until the question is answered, cancelled or stopped by disposal. Host
 * keys and certificates accepted once are remembered in memory while the interaction lives.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using LanteZo.Core.Resources;
using LanteZo.Interactions;
using LanteZo.Remote.Ftp;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed class TerminalRemoteHost : IDisposable
{
    /// <summary>
    /// Keyed by StableProfileId with ordinal comparison; Connections looks profiles up here through
    /// the lambda passed to it below.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteProfile> _profiles = new(StringComparer.Ordinal);

    internal TerminalRemoteHost(
        ITerminalSessionPaths paths,
        OwnerDispatcher owner,
        Func<bool> canAsk,
        Action<TerminalRemoteQuestion> show,
        Action<string> inform,
        ISftpConnector? connector = null,
        Action? questionSettled = null)
    {
        Interaction = new(owner, canAsk, show, inform, questionSettled);
        // The trust files sit beside the journals path, so a journals path with no parent
        // directory makes construction throw.
        var trust = Path.GetDirectoryName(paths.Journals) ??
            throw new IOException("No remote trust state directory exists.");
        Connections = new(
            id => _profiles.GetValueOrDefault(id),
            connector ?? new ProtocolConnector(new SshNetConnector(),
                new FluentFtpConnector()),
            new HostKeyTrust(Path.Join(trust, "known_hosts"), null,
                paths.MutationOwner),
            new SessionSecretStore(), Interaction,
            new CertificateTrust(Path.Join(trust, "trusted_certificates"),
                paths.MutationOwner));
        // The registration callback replaces the profile's Id with the stable id, so a second
        // profile for the same server and user gets back the instance already registered, not the
        // new one; a 129th distinct server throws.
        Provider = new(Connections, static () => [],
            profile =>
            {
                profile.Id = StableProfileId(profile);
                if (_profiles.TryGetValue(profile.Id, out var registered))
                    return registered;
                if (_profiles.Count >= 128)
                    throw new IOException("This terminal session has " +
                        "128 remote " +
                        "connections. Restart it before adding another " +
                        "server.");
                _profiles[profile.Id] = profile;
                return profile;
            });
        SftpJobs.Register();
    }

    internal TerminalRemoteInteraction Interaction { get; }
    internal SftpConnections Connections { get; }
    internal SftpProvider Provider { get; }

    /// <summary>
    /// A JSON array keeps field boundaries unambiguous: host "ab" with user "c" and host "a" with
    /// user "bc" serialize differently, so they hash differently. The host is lowercased but the
    /// user is not, and Auth takes no part, so switching auth keeps the same id. The result is
    /// "terminal-" followed by 64 uppercase hex digits.
    /// </summary>
    internal static string StableProfileId(RemoteProfile profile)
    {
        var values = JsonSerializer.Serialize(new[]
        {
            profile.Protocol, profile.Host.ToLowerInvariant(),
            profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            profile.User
        });
        return "terminal-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(values)));
    }

    /// <summary>
    /// Only sftp locations whose session names a profile registered here count as owned.
    /// </summary>
    internal bool Owns(Location location) =>
        location.Scheme == "sftp" && location.Session is { } id &&
        _profiles.ContainsKey(id);

    internal bool TryParse(string address, Location current, out Location location)
    {
        var text = address.Trim();
        var agentOnly = text.StartsWith("sftp+agent://",
            StringComparison.OrdinalIgnoreCase);
        if (agentOnly)
            text = "sftp://" + text["sftp+agent://".Length..];
        if (!Provider.TryParse(text, current, out location) ||
            location is null)
            return false;
        if (location.Scheme != "sftp" ||
            location.Session is not { } id ||
            !_profiles.TryGetValue(id, out var profile))
            return true;
        var auth = agentOnly ? "agent" : "password";
        if (profile.Auth == auth)
            return true;
        // Changing auth drops the live connection and the cached secret, so the next connect uses
        // the new method instead of reusing the old session.
        Connections.Disconnect(id);
        Connections.ForgetSecret(profile);
        profile.Auth = auth;
        return true;
    }

    public void Dispose()
    {
        // The interaction is disposed first, which cancels any question still blocking a
        // connection thread, before the connections themselves are disposed.
        Interaction.Dispose();
        Connections.Dispose();
        _profiles.Clear();
    }
}

/// <summary>
/// Each question kind fills only its own field; a null field means the user gave nothing for it.
/// </summary>
internal sealed record TerminalRemoteAnswer(
    HostKeyDecision? Trust = null,
    string? Secret = null,
    IReadOnlyList<string>? Replies = null,
    bool? AllowPlain = null);

internal sealed class TerminalRemoteQuestion(
    TerminalRemoteQuestionKind kind,
    RemoteProfile profile)
{
    /// <summary>
    /// Asynchronous continuations keep the thread that answers or cancels from running the waiting
    /// code inline. Only the first of TryAnswer or Cancel takes effect, and Cancel yields null.
    /// </summary>
    private readonly TaskCompletionSource<TerminalRemoteAnswer?> _answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    internal TerminalRemoteQuestionKind Kind { get; } = kind;
    internal RemoteProfile Profile { get; } = profile;
    internal HostKeyCheck? HostKey { get; init; }
    internal CertificateCheck? Certificate { get; init; }
    internal SecretRequest? Secret { get; init; }
    internal string Instruction { get; init; } = string.Empty;
    internal IReadOnlyList<(string Display, bool Visible)> Prompts { get; init; } =
        [];
    internal Task<TerminalRemoteAnswer?> Answer => _answer.Task;
    internal bool TryAnswer(TerminalRemoteAnswer answer) => _answer.TrySetResult(answer);
    internal void Cancel() => _answer.TrySetResult(null);
}

internal sealed class TerminalRemoteInteraction(
    OwnerDispatcher owner,
    Func<bool> canAsk,
    Action<TerminalRemoteQuestion> show,
    Action<string> inform,
    Action? settled = null) : IRemoteInteraction, IDisposable
{
    // Neither schedule UI nor wait when shutdown won admission.
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Keys come from TrustKey, and the byte value is unused. Entries are only ever added here, so
    /// an accepted key stays trusted until this object is gone.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _trustedUntilExit = new(StringComparer.Ordinal);
    private int _pendingQuestions;
    private volatile bool _disposed;

    internal bool HasPendingQuestion => Volatile.Read(ref _pendingQuestions) != 0;

    public HostKeyDecision DecideHostKey(RemoteProfile profile, HostKeyCheck check)
    {
        var trust = TrustKey("ssh", check.Host, check.Port,
            check.Fingerprint);
        if (_trustedUntilExit.ContainsKey(trust))
            return HostKeyDecision.AcceptOnce;
        // A host key whose status is Unavailable is presented like a changed one. If there is no
        // answer, the decision falls back to the default HostKeyDecision value.
        var decision = Ask(new ProviderTrustRequest(check.Status is HostKeyStatus.Changed or
                HostKeyStatus.Unavailable ? ProviderTrustKind.ChangedHostKey :
            ProviderTrustKind.Host, profile.Display,
            check.Status == HostKeyStatus.Changed), new(
            TerminalRemoteQuestionKind.HostKey, profile) { HostKey = check
        })?.Trust ?? default;
        // Only AcceptOnce is remembered here, so the next check for the same host, port and
        // fingerprint returns AcceptOnce without asking again.
        if (decision == HostKeyDecision.AcceptOnce)
            _trustedUntilExit.TryAdd(trust, 0);
        return decision;
    }

    public SecretAnswer? AskSecret(RemoteProfile profile, SecretRequest request)
    {
        var secret = Ask(new ProviderSecretRequest(request.Passphrase ?
                ProviderSecretKind.KeyPassphrase : ProviderSecretKind.Password,
            profile.Display, request.Retry), new(
            TerminalRemoteQuestionKind.Secret, profile) { Secret = request })
            ?.Secret;
        return secret is null ? null : new(secret, false);
    }

    /// <summary>
    /// An empty prompt list gets an empty reply list at once, without asking the user.
    /// </summary>
    public IReadOnlyList<string>? AnswerPrompts(RemoteProfile profile,
        string instruction,
        IReadOnlyList<(string Display, bool Visible)> prompts) => prompts.Count == 0 ?
            [] : Ask(new ProviderSecretRequest(ProviderSecretKind.KeyboardInteractive,
                profile.Display), new(
                TerminalRemoteQuestionKind.KeyboardInteractive, profile) {
                    Instruction = instruction, Prompts = prompts
                })?.Replies;

    public HostKeyDecision DecideCertificate(RemoteProfile profile,
        CertificateCheck check)
    {
        var trust = TrustKey("tls", check.Host, check.Port,
            check.Certificate.Sha256);
        if (_trustedUntilExit.ContainsKey(trust))
            return HostKeyDecision.AcceptOnce;
        var decision = Ask(new ProviderTrustRequest(check.Status == CertificateStatus.Changed ?
                ProviderTrustKind.ChangedCertificate :
            ProviderTrustKind.Certificate, profile.Display,
            check.Status == CertificateStatus.Changed), new(
            TerminalRemoteQuestionKind.Certificate, profile) {
                Certificate = check
            })?.Trust ?? default;
        if (decision == HostKeyDecision.AcceptOnce)
            _trustedUntilExit.TryAdd(trust, 0);
        return decision;
    }

    /// <summary>
    /// Only an explicit true allows the connection; a cancelled question or a null AllowPlain
    /// refuses it.
    /// </summary>
    public bool AllowUnencrypted(RemoteProfile profile) =>
        Ask(new ProviderTrustRequest(ProviderTrustKind.PlainConnection, profile.Display, false), new(
            TerminalRemoteQuestionKind.PlainFtp, profile))?.AllowPlain == true;

    /// <summary>
    /// The message is posted to the owner, and a post that fails is ignored.
    /// </summary>
    public void Inform(RemoteProfile profile, string message) =>
        owner.TryPost(() => inform(profile.Display + ": " + message),
            null);

    /// <summary>
    /// Builds a newline-joined key such as "ssh", the lowercased host, the port and the
    /// fingerprint, so SSH and TLS entries for one host never collide.
    /// </summary>
    private static string TrustKey(string kind, string host, int port,
        string fingerprint) => string.Join('\n', kind,
            host.ToLowerInvariant(),
            port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            fingerprint);

    /// <summary>
    /// The admission check combines the disposal flag with canAsk, so no question is presented once
    /// Dispose has run.
    /// </summary>
    private TerminalRemoteAnswer? Ask(
        ProviderPromptRequest request, TerminalRemoteQuestion question) =>
        ProviderPromptGate.Ask(request, true, owner.CheckAccess(),
            () => !_disposed && canAsk(), () => Present(question), null).Value;

    private TerminalRemoteAnswer? Present(TerminalRemoteQuestion question)
    {
        // The counter goes up before the stop check, so HasPendingQuestion is already true while a
        // question is being set up.
        Interlocked.Increment(ref _pendingQuestions);
        try
        {
            if (_stopping.IsCancellationRequested)
                return null;
            // If the post fails, question.Cancel is passed as the failure callback, and Present
            // returns null.
            if (!owner.TryPost(() => show(question), question.Cancel))
                return null;
            try
            {
                // This blocks the calling thread. Dispose cancels _stopping, which ends the wait
                // with null instead of leaving the thread waiting on an unanswered question.
                return question.Answer.WaitAsync(_stopping.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        finally
        {
            // Only the question that brings the count back to zero posts settled, so overlapping
            // questions signal once.
            if (Interlocked.Decrement(ref _pendingQuestions) == 0 &&
                settled is not null)
                owner.TryPost(settled, null);
        }
    }

    public void Dispose()
    {
        // A second call does nothing; the first sets the flag that refuses new questions and
        // cancels the ones waiting.
        if (_disposed)
            return;
        _disposed = true;
        _stopping.Cancel();
    }
}

/// <summary>What a server question asks the user to decide.</summary>
internal enum TerminalRemoteQuestionKind
{
    /// <summary>Trust a host key the known-hosts store does not hold, or that changed.</summary>
    HostKey,
    /// <summary>Trust a server certificate that did not validate.</summary>
    Certificate,
    /// <summary>Connect with plain FTP, which sends the password unencrypted.</summary>
    PlainFtp,
    /// <summary>Give a password or key passphrase.</summary>
    Secret,
    /// <summary>Answer the server's keyboard-interactive prompts.</summary>
    KeyboardInteractive,
}
