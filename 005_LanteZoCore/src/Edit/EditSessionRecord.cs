/*
 * Describes one edit session as an immutable record: a member extracted from a local archive, or a
 * file fetched over SFTP. The record is serialized to JSON, with computed and bookkeeping
 * properties excluded. Validity is never stored but derived each time: HasValidShape checks the
 * version, required strings, the version-3 storage identities, legacy-adoption consistency and,
 * for native archives, format, profile, digests and length. IsSupported and IsPendingAdoption
 * split valid records on whether the legacy adoption is ready. The display properties build names
 * from the remote path or from the archive and member paths.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.Archives;
using LanteZo.Core.Resources;
namespace LanteZo.Core.Edit;

public sealed record EditSessionRecord
{
    public const int CurrentVersion = 2;
    /// <summary>
    /// Version 3 is the only version that may carry a LegacyAdoption, and it requires non-empty
    /// storage root, session directory, working directory and working identities.
    /// </summary>
    public const int NativeStorageVersion = 3;
    public const string ArchiveKind = "archive";
    public const string RemoteKind = "sftp";
    public int Version { get; init; } = CurrentVersion;
    public string Id { get; init; } = "";
    public string Kind { get; init; } = ArchiveKind;
    public DateTime CreatedUtc { get; init; }
    public string ArchivePath { get; init; } = "";
    public ArchiveWriteFormat ArchiveFormat { get; init; }
        = ArchiveWriteFormat.Zip;
    public ArchiveWriteProfile? ArchiveProfile { get; init; }
    public string ArchiveIdentity { get; init; } = "";
    public string ArchiveParentIdentity { get; init; } = "";
    public string ArchiveMetadataDigest { get; init; } = "";
    public string MemberCatalogRevision { get; init; } = "";
    public int MemberOccurrence { get; init; }
    public string MemberMetadataSha256 { get; init; } = "";
    public string WorkingIdentity { get; init; } = "";
    public string WorkingDirectoryIdentity { get; init; } = "";
    public string StorageRootIdentity { get; init; } = "";
    public string SessionDirectoryIdentity { get; init; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EditLegacyAdoption? LegacyAdoption { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LegacyAdoptionReady { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LegacyRetiring { get; init; }

    public long StorageRevision { get; init; }
    public string PreviousRecordSha256 { get; init; } = "";

    [JsonIgnore]
    internal string StoredRecordSha256 { get; init; } = "";

    [JsonIgnore]
    public string? UnsupportedReason { get; init; }

    [JsonIgnore]
    public bool IsLegacyZip =>
        !IsRemote && (Version == 1 || (
            ArchiveFormat == ArchiveWriteFormat.Zip && ArchiveProfile is null));

    [JsonIgnore]
    public bool IsNativeArchive => !IsRemote && !IsLegacyZip;

    [JsonIgnore]
    public bool IsSupported => HasValidShape &&
        (LegacyAdoption is null || LegacyAdoptionReady);

    [JsonIgnore]
    internal bool IsPendingAdoption =>
        HasValidShape && LegacyAdoption is not null && !LegacyAdoptionReady;

    [JsonIgnore]
    private bool HasValidShape =>
        UnsupportedReason is null &&
        Version is 1 or 2 or NativeStorageVersion &&
        ArchivePath is not null && MemberPath is not null &&
        WorkingPath is not null && BaseSha256 is not null &&
        Baseline is not null && ProfileId is not null &&
        ServerDisplay is not null && RemotePath is not null &&
        StorageRootIdentity is not null &&
        SessionDirectoryIdentity is not null &&
        PreviousRecordSha256 is not null &&
        StorageRevision >= 0 && (Version != NativeStorageVersion ||
        (!string.IsNullOrEmpty(StorageRootIdentity) &&
         !string.IsNullOrEmpty(SessionDirectoryIdentity) &&
         !string.IsNullOrEmpty(WorkingDirectoryIdentity) &&
         !string.IsNullOrEmpty(WorkingIdentity))) &&
        ((LegacyAdoption is null && !LegacyAdoptionReady) ||
         (Version == NativeStorageVersion && LegacyAdoption is
            { IsValid: true } &&
          LegacyAdoption.SourceId != Id)) &&
        (!LegacyRetiring || LegacyAdoption is not null &&
         LegacyAdoptionReady) &&
        Kind is ArchiveKind or RemoteKind &&
        (!IsNativeArchive || (
         (ArchiveFormat is ArchiveWriteFormat.Zip
                or >= ArchiveWriteFormat.SevenZL0
                and <= ArchiveWriteFormat.SevenZL9
                or ArchiveWriteFormat.SevenZMicro
                or ArchiveWriteFormat.SevenZMicroL9 ||
          (ArchiveStandalone.IsStandalone(ArchiveFormat) &&
           MemberPath == "content")) &&
         ArchiveProfile is not null &&
         ArchiveProfile.Format == ArchiveFormat &&
         MemberOccurrence == 0 &&
         !string.IsNullOrEmpty(ArchiveIdentity) &&
         !string.IsNullOrEmpty(ArchiveParentIdentity) &&
         !string.IsNullOrEmpty(WorkingIdentity) &&
         !string.IsNullOrEmpty(WorkingDirectoryIdentity) &&
         IsDigest(ArchiveMetadataDigest) &&
         IsDigest(MemberCatalogRevision) &&
         IsDigest(MemberMetadataSha256) &&
         IsDigest(BaseSha256) &&
         MemberLength >= 0 && MemberLength <= 1024L * 1024 * 1024));

    /// <summary>
    /// The value must be exactly 64 uppercase hex characters; a lowercase digest fails, as does one
    /// of 63 or 65 characters.
    /// </summary>
    private static bool IsDigest(string? value) =>
        value is { Length: 64 } && value.All(c =>
            c is >= '0' and <= '9' or >= 'A' and <= 'F');

    public string? ProfileId { get; init; } = "";
    public string? ServerDisplay { get; init; } = "";
    public string? RemotePath { get; init; } = "";
    public ContentRevision RemoteBaseline { get; init; }

    public bool IsRemote => Kind == RemoteKind;

    /// <summary>
    /// Remote names keep the text after the last '/', so "/srv/a/b.txt" gives "b.txt". A path with
    /// no slash gives LastIndexOf -1, so the whole path is kept. Trailing separators are trimmed
    /// from WorkingPath first, because otherwise GetFileName would return an empty string.
    /// </summary>
    public string DisplayName => IsRemote
        ? RemotePath![(RemotePath!.LastIndexOf('/') + 1)..]
        : MemberPath.Length == 0 || IsStandaloneMember
            ? Path.GetFileName(WorkingPath.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar))
            : Path.GetFileName(MemberPath);

    [JsonIgnore]
    public string MemberDisplay => IsStandaloneMember
        ? DisplayName
        : MemberPath;

    [JsonIgnore]
    private bool IsStandaloneMember =>
        !IsRemote && ArchiveStandalone.IsStandalone(ArchiveFormat) &&
        MemberPath == "content";

    /// <summary>
    /// A local example is "docs/a.txt in C:\x.zip"; a standalone member shows its DisplayName
    /// instead of "content".
    /// </summary>
    public string DisplayContainer => IsRemote
        ? ServerDisplay + ":" + RemotePath
        : MemberDisplay + " in " + ArchivePath;

    public string DisplayTarget => IsRemote
        ? ServerDisplay!
        : Path.GetFileName(ArchivePath);

    public string MemberPath { get; init; } = "";
    public ArchiveBaseline Baseline { get; init; }
        = new(0, 0, string.Empty);
    public uint MemberCrc32 { get; init; }
    public long MemberLength { get; init; }
    public string BaseSha256 { get; init; } = "";
    public string WorkingPath { get; init; } = "";
    public DateTime? LastCommitUtc { get; init; }
}
