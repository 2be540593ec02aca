namespace LanteZo.Core.Permissions;

/// <summary>What one Windows DACL ACE does: allow, deny, or a type LanteZo does not interpret.</summary>
public enum WindowsAceKind
{
    /// <summary>ACCESS_ALLOWED_ACE_TYPE (0).</summary>
    Allow,
    Allowed = Allow,
    AccessAllowed = Allow,
    Ordinary = Allow,
    /// <summary>ACCESS_DENIED_ACE_TYPE (1).</summary>
    Deny,
    Denied = Deny,
    AccessDenied = Deny,
    /// <summary>Any other ACE type; only its raw bytes are kept.</summary>
    Unclassified,
    Unknown = Unclassified,
    Other = Unclassified,
    Opaque = Unclassified,
}

/// <summary>The form a Windows DACL was found in.</summary>
public enum WindowsDaclForm
{
    /// <summary>SE_DACL_PRESENT is clear: no DACL, so access is unrestricted.</summary>
    Absent,
    AbsentNull = Absent,
    /// <summary>A present NULL DACL: access is unrestricted.</summary>
    Null,
    NullDacl = Null,
    NullProtected = Null,
    /// <summary>A DACL with its entries decoded from the held security descriptor (maybe none).</summary>
    Entries,
    KnownEntries = Entries,
    EmptyDiscretionary = Entries,
    Present = Entries,
    SecurityDescriptor = Entries,
    AclBytes = Entries,
}

/// <summary>How a change to DACL inheritance treats the entries inherited so far.</summary>
public enum WindowsInheritanceAction
{
    /// <summary>Inheritance stays on; inherited entries are removed and inherited again.</summary>
    RemoveInheritedEntries,
    /// <summary>Inheritance is turned off and the inherited entries are dropped.</summary>
    DisableInheritanceAndRemoveInheritedEntries,
    /// <summary>Inheritance is turned off and the inherited entries become explicit ones.</summary>
    CopyInheritedEntriesAsExplicit,
}
