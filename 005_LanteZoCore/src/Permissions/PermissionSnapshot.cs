/*
 * Gathers everything read about one subject's permissions into one immutable value: owner, group,
 * mode, ACLs, inheritance control, flags and volume policy, each a separate observation, plus
 * capabilities. Later observations are init-only, so they are set by object initializer or with
 * expression, and unset ones keep their type's default.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

public sealed record PermissionSnapshot(
    PermissionSubject Subject,
    PermissionModel Model,
    PermissionBinding Binding,
    PermissionObservation<LanteZo.Core.FileSystem.Principal> Owner,
    PermissionObservation<LanteZo.Core.FileSystem.Principal> Group,
    PermissionObservation<ushort> Mode,
    PermissionObservation<PermissionAclValue> Access,
    PermissionObservation<PermissionAclValue> Defaults,
    PermissionObservation<WindowsAclControl> Inheritance,
    PermissionObservation<PermissionAclValue> Audit,
    PermissionObservation<PermissionFlagsValue> Flags,
    PermissionObservation<PermissionVolumePolicy> VolumePolicy,
    ImmutableArray<PermissionCapability> Capabilities,
    string? BindingProblem = null)
{
    public PermissionObservation<PermissionTimesValue> Times { get; init; }
    public FtpPermissionObservation Ftp { get; init; }
    public SftpPermissionObservation Sftp { get; init; }
    /// <summary>
    /// Internal members are hidden outside the assembly, so public consumers see only the other
    /// fields.
    /// </summary>
    internal PermissionServerState ServerState { get; init; }
    internal PermissionMountObservation Mount { get; init; }
    internal PermissionObservation<PermissionFileCapabilities> FileCapabilities { get; init; }
    internal WindowsInheritedReading? WindowsReading { get; init; }
}

/// <summary>
/// Pairs a Windows control and DACL with the parent identity and revision they are recorded
/// against.
/// </summary>
internal sealed record WindowsInheritedReading(
    PermissionIdentity ParentIdentity,
    PermissionRevision ParentRevision,
    WindowsAclControl Control,
    WindowsDacl Acl);
