namespace LanteZo.Core.Verification;

/// <summary>What a verification concluded about one file. The values run from 0 without gaps:
/// <see cref="VerificationReport"/> keeps one list and one count per value.</summary>
public enum VerifiedOutcome
{
    /// <summary>It matches what was claimed for it.</summary>
    Good,
    /// <summary>Nothing claimed anything about it, or its claims could not be checked.</summary>
    NotChecked,
    /// <summary>A claim names it, but it is not there.</summary>
    Missing,
    /// <summary>It could not be read to the end.</summary>
    Unreadable,
    /// <summary>Its signature could not vouch for it.</summary>
    Unsure,
    /// <summary>It differs from what was claimed, or its signature is bad.</summary>
    Failed,

    Authentic = Good,
    Unverified = Unsure,
}
