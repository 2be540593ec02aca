namespace LanteZo.Core.Verification;

/// <summary>
/// The outcome of one signature verification: its state, a full text, the
/// signer if there is one, and a short form for listings.
/// </summary>
public sealed record SignatureResult(
    VerificationState State,
    string Text,
    string? Signer = null,
    string? Short = null);
