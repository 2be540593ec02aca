using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Elevation;

/// <summary>The outcome byte of a file security reply frame.</summary>
internal enum FileSecurityOutcome : byte
{
    Inspected = 2,
    ChangeReported = 3,
    Refused = 4,
    Failed = 5,
    /// <summary>No requested section could be read.</summary>
    ReadFailed = 6,
    /// <summary>The change could not be attempted.</summary>
    OperationFailed = 7,
}

/// <summary>The status byte of an applied change.</summary>
internal enum FileSecurityChangeStatus : byte
{
    Verified = 1,
    Conflict = 2,
    FailedBeforeChange = 3,
    Uncertain = 4,
    Applied = 5,
    PossiblyCommitted = 6,
    NotApplied = 7,
    Failed = 8,
}

/// <summary>One security descriptor read: its status, the self-relative descriptor when
/// available, and the native error otherwise.</summary>
internal sealed record FileSecurityDescriptorRead(PermissionReadStatus Status, byte[]? Descriptor, int NativeError);

/// <summary>The discretionary (owner, group, DACL) and audit (SACL) reads of one inspection.</summary>
internal sealed record FileSecurityInspection(FileSecurityDescriptorRead Discretionary, FileSecurityDescriptorRead Audit);

/// <summary>What an applied change reports: its status, the native error and the revision observed
/// afterwards (64 hexadecimal digits) when there is one.</summary>
internal sealed record FileSecurityApply(FileSecurityChangeStatus Status, uint NativeError, string? ObservedRevision);

/// <summary>A whole reply: the outcome with either an inspection or an applied change.</summary>
internal sealed record FileSecurityReply(FileSecurityOutcome Outcome, FileSecurityInspection? Inspection, FileSecurityApply? Apply);
