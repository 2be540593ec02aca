using System.IO;
using System.Runtime.Versioning;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Platform;

/// <summary>
/// Filesystem provider for the portable path. A location can be recycled
/// only when a trash directory exists for it.
/// </summary>
public sealed class PortableFileSystemProvider : LocalFileSystemProvider
{
    /// <summary>
    /// A null trash directory means this location has no trash, so recycling is reported as
    /// unavailable.
    /// </summary>
    protected override bool CanRecycle(Location location) =>
        PortableFileOperations.TrashDirectoryFor(location.Path) is not null;
}
