using LanteZo.Core.Archives;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Edit;

/// <summary>
/// The reviewed archive and member an archive edit starts from, held by the archive writer while the
/// edit session captures the member's bytes into its working file.
/// </summary>
internal interface IArchiveEditSource
{
    ArchiveTargetReview Target { get; }

    ArchiveManifestMember Member { get; }

    /// <summary>Opens the member's bytes from the held archive.</summary>
    IContentSource OpenContent(CancellationToken ct);

    /// <summary>Checks that the held archive is still the reviewed one.</summary>
    void ReviewSource(CancellationToken ct);

    /// <summary>The native identity of the working file just written.</summary>
    string WorkingIdentity(SafeFileHandle handle);

    /// <summary>Copies the archive's origin mark onto the new working file.</summary>
    void PreserveOrigin(FileStream working, EditDirectoryLease? files, string workingPath, CancellationToken ct);
}
