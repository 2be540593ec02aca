namespace LanteZo.Core.Jobs;

/// <summary>The one change an elevated file-security step makes.</summary>
public enum ElevatedFileSecurityOperation
{
    AssignOwner,
    RebindOwner,
    AddRule,
    RemoveRule,
    ReplaceRule,
    RenameWindowsRule,
    ReplaceWindowsRule,
    RemoveWindowsRule,
}

/// <summary>The kind of one access or audit rule carried to the elevated worker.</summary>
public enum ElevatedFileSecurityRuleType
{
    Allow,
    Deny,
    Audit,

    DeclaredAlert = Audit,
}

/// <summary>One access or audit rule as the elevated worker receives it: its kind, the account's SID, the
/// rights mask and the ACE flags.</summary>
public sealed record ElevatedFileSecurityRule(ElevatedFileSecurityRuleType Type, string Sid, uint Rights, byte Flags);

/// <summary>
/// A reviewed file-security change for the elevated worker: the operation, the revision digests of the
/// security before and as expected after, and what the operation needs — the new owner's SID, or the
/// rule at <see cref="Index"/> as it was reviewed and the rule to put there.
/// </summary>
public sealed record ElevatedFileSecurityChange(
    ElevatedFileSecurityOperation Operation,
    string Before,
    string Expected,
    string? OwnerSid = null,
    int? Index = null,
    ElevatedFileSecurityRule? OldRule = null,
    ElevatedFileSecurityRule? NewRule = null);
