/*
 * Describes a hex patch: its source, source length and modified ranges.
 */
using System.Buffers;
using System.Collections.Immutable;
using LanteZo.Core.Content;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

public sealed record HexPatchFile(
    string SourcePath,
    string SourceIdentity,
    long SourceLength,
    IReadOnlyList<HexPatchRange> Ranges)
{
    /// <summary>
    /// Defaults to one Unknown contributor.
    /// </summary>
    public ImmutableArray<HexContentContributor> Contributors { get; init; } = [HexContentContributor.Unknown];
}
