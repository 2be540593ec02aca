namespace LanteZo.Interactions;

/// <summary>What a provider asks the user to trust before it goes on.</summary>
public enum ProviderTrustKind
{
    /// <summary>An SSH host key seen for the first time.</summary>
    Host,

    /// <summary>An SSH host key that differs from the one known, or that could not be checked.</summary>
    ChangedHostKey,

    /// <summary>A TLS certificate the system does not vouch for.</summary>
    Certificate,

    /// <summary>A TLS certificate that differs from the one accepted before.</summary>
    ChangedCertificate,

    /// <summary>A connection that sends everything unencrypted.</summary>
    PlainConnection,
}

/// <summary>Which secret a provider asks for.</summary>
public enum ProviderSecretKind
{
    /// <summary>An account password.</summary>
    Password,

    /// <summary>The passphrase of a private key.</summary>
    KeyPassphrase,

    /// <summary>The answers to a server's keyboard-interactive prompts.</summary>
    KeyboardInteractive,

    /// <summary>The password of an archive a job reads or writes.</summary>
    ArchiveJob,
}

/// <summary>What became of a provider prompt.</summary>
public enum ProviderPromptDisposition
{
    /// <summary>The prompt was shown and answered while its UI was still there.</summary>
    Presented,

    /// <summary>The request was invalid, or no UI could show it; nothing was shown.</summary>
    Refused,

    /// <summary>The work was not started by the user, so the prompt waits for work that is.</summary>
    Deferred,
}
