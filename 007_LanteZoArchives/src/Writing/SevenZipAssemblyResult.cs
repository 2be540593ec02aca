/*
 * Pairs a 7z write manifest with its physical byte count.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipAssemblyResult(
    ArchiveWriteManifest Manifest, long PhysicalBytes);
