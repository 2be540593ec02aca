namespace LanteZo.Core.Jobs;

/// <summary>
/// An NTFS metadata enumeration request: the volume and root it covers, the requested fields and
/// record budget, and the identity of the interactive client that asked for it.
/// </summary>
/// <param name="Volume">The volume to enumerate.</param>
/// <param name="VolumeSerial">The volume serial number.</param>
/// <param name="RootFileId">The file ID of the enumeration root.</param>
/// <param name="RequesterCreatedFileTime">The requesting client's process-creation FILETIME.</param>
/// <param name="RequesterSession">The requesting client's session ID.</param>
/// <param name="RequesterLogonSid">The requesting client's Logon SID.</param>
/// <param name="RequesterImageId">An identifier of the requesting client's image.</param>
/// <param name="ProtocolVersion">The protocol version the request was built against.</param>
/// <param name="MaximumRecords">The maximum number of records to return.</param>
/// <param name="Fields">The requested metadata fields.</param>
public sealed record ElevatedNtfsMetadataScope(
    string Volume,
    string VolumeSerial,
    string RootFileId,
    long RequesterCreatedFileTime,
    uint RequesterSession,
    string RequesterLogonSid,
    string RequesterImageId,
    int ProtocolVersion,
    int MaximumRecords,
    string Fields);
