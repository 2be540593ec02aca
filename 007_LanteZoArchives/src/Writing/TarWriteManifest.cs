using System.Formats.Tar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>An addition in one streaming TAR rewrite pass.</summary>
/// <param name="Name">Normalized post-edit archive path.</param>
/// <param name="Type">File or directory.</param>
/// <param name="InputId">Caller input for file content; <see langword="null"/> for directories.</param>
/// <param name="DirectoryMetadata">Directory metadata to emit.</param>
internal sealed record TarWriteAddition(
    string Name,
    ArchiveMemberType Type,
    int? InputId = null,
    ArchiveTransformDirectoryMetadata? DirectoryMetadata = null);

/// <summary>An edit targeting one source TAR entry identity.</summary>
/// <param name="Kind">Delete, rename, or metadata-update.</param>
/// <param name="Key">Source TAR entry identity.</param>
/// <param name="NewName">New normalized path for a rename.</param>
/// <param name="InputId">Caller input for a modified file.</param>
internal sealed record TarWriteEdit(
    ArchiveChangeKind Kind,
    ArchiveMemberKey Key,
    string? NewName = null,
    int? InputId = null);

/// <summary>
/// Desired-state manifest for a TAR rewrite: the output format plus the
/// members to write. The TAR backend consumes it in one streaming copy pass.
/// </summary>
internal sealed record TarRewriteManifest(
    TarEntryFormat Format,
    IReadOnlyList<TarWriteMember> Members);
