using System.Collections.Generic;
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Jobs;

/// <summary>
/// One file security inspection or repair operation, bound to a volume serial, one or more file
/// IDs, the object kind and link count, the identity of the requesting client, and the inspection
/// sections and scope.
/// </summary>
/// <param name="VolumeSerial">The volume serial number.</param>
/// <param name="FileIds">The file identifiers the operation applies to.</param>
/// <param name="Kind">The kind of object the operation applies to.</param>
/// <param name="LinkCount">The observed hard link count.</param>
/// <param name="RequesterCreatedFileTime">The requesting client's process-creation FILETIME.</param>
/// <param name="RequesterSession">The requesting client's session ID.</param>
/// <param name="RequesterLogonSid">The requesting client's Logon SID.</param>
/// <param name="RequesterImageId">An identifier of the requesting client's image.</param>
/// <param name="Sections">The security sections to inspect or change.</param>
/// <param name="Scope">The nested-item scope of the operation.</param>
/// <param name="Change">The metadata change to apply, or null for an inspection.</param>
public sealed record ElevatedFileSecurityScope(
    string VolumeSerial,
    IReadOnlyList<string> FileIds,
    PermissionObjectKind Kind,
    uint LinkCount,
    long RequesterCreatedFileTime,
    uint RequesterSession,
    string RequesterLogonSid,
    string RequesterImageId,
    PermissionSections Sections,
    PermissionScope Scope,
    ElevatedFileSecurityChange? Change = null);
