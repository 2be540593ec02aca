using LanteZo.Remote.Ftp;

namespace LanteZo.Remote.Sftp;

/// <summary>The user's answer to a host key or certificate question; the zero value rejects.</summary>
public enum HostKeyDecision
{
    Reject,
    /// <summary>Trust the key or certificate until the program exits.</summary>
    AcceptOnce,
    /// <summary>Trust it and write it to the trust file.</summary>
    Remember,
}

/// <summary>What the known-hosts store says about a presented host key.</summary>
public enum HostKeyStatus
{
    /// <summary>The store holds the key for this host.</summary>
    Known,
    /// <summary>The store holds no key of this type for this host.</summary>
    New,
    /// <summary>The store holds another key of this type for this host.</summary>
    Changed,
    /// <summary>The store could not be read, so nothing is known.</summary>
    Unavailable,
}

/// <summary>A host key the server presented, checked against the known-hosts store.</summary>
public sealed record HostKeyCheck(
    string Host,
    int Port,
    string KeyType,
    string Fingerprint,
    HostKeyStatus Status)
{
    /// <summary>The fingerprint the store remembers for this host and key type, when it changed.</summary>
    public string? KnownFingerprint { get; init; }

    /// <summary>Where the earlier trust was found (file and line), when there is one.</summary>
    public string? Source { get; init; }

    /// <summary>The store knows keys of other types for this host.</summary>
    public bool OtherTypesKnown { get; init; }

    /// <summary>The key as sent on the wire, for writing it to the store.</summary>
    public byte[] Key { get; init; } = [];
}

/// <summary>A password or key passphrase the connection needs.</summary>
public sealed record SecretRequest(bool Passphrase, bool Retry);

/// <summary>A secret the user gave, and whether the user asked to keep it beyond this run (no
/// keychain is used: the session store holds it in memory only).</summary>
public sealed record SecretAnswer(string Secret, bool Save);

/// <summary>The questions a connection may put to the user. Calls block the connecting thread.</summary>
public interface IRemoteInteraction
{
    HostKeyDecision DecideHostKey(RemoteProfile profile, HostKeyCheck check);

    SecretAnswer? AskSecret(RemoteProfile profile, SecretRequest request);

    /// <summary>Keyboard-interactive prompts; null when the user cancelled.</summary>
    IReadOnlyList<string>? AnswerPrompts(RemoteProfile profile, string instruction,
        IReadOnlyList<(string Display, bool Visible)> prompts);

    HostKeyDecision DecideCertificate(RemoteProfile profile, CertificateCheck check);

    /// <summary>Whether plain FTP, which sends the password unencrypted, may be used.</summary>
    bool AllowUnencrypted(RemoteProfile profile);

    void Inform(RemoteProfile profile, string message);
}

/// <summary>Sign-in failed: wrong password, no usable key, or the user declined a question.</summary>
public sealed class RemoteSignInException(string message, bool secretRejected, Exception? inner = null)
    : IOException(message, inner)
{
    /// <summary>The server refused the secret given, so asking again may help.</summary>
    public bool SecretRejected { get; } = secretRejected;
}
