using LanteZo.Archives.Sevenz;
using LanteZo.Core;
using LanteZo.Core.Archives;
using Sevenz = LanteZo.Archives.Sevenz;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Pairs the resulting manifest with a count of physical bytes.
/// </summary>
internal sealed record SevenZipAssemblyResult(
    ArchiveWriteManifest Manifest, long PhysicalBytes);
