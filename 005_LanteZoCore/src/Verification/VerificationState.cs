namespace LanteZo.Core.Verification;

/// <summary>What one check of a file said. Several names stand for one state, as the screens that show them call it.</summary>
public enum VerificationState
{
    NotChecked,
    /// <summary>Its checksum matches.</summary>
    Matches,
    /// <summary>Its checksum differs.</summary>
    Differs,
    /// <summary>It could not be read, so nothing was compared.</summary>
    Unreadable,
    SignatureGood,
    SignatureBad,
    /// <summary>Signed by a key that is not known here.</summary>
    SignatureUnknownKey,
    /// <summary>A signature is there but was not checked.</summary>
    SignatureUnchecked,

    Intact = Matches,
    Failed = Differs,
    Unverified = Unreadable,
    Authentic = SignatureGood,
    Invalid = SignatureBad,
    Unsure = SignatureUnknownKey,
}
