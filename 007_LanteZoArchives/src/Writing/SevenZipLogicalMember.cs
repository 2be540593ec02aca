/*
 * Pairs a physical 7z member with a digest string and its packed witnesses.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipLogicalMember(
    SevenZipRawMember Physical,
    string Sha256,
    IReadOnlyList<SevenZipPackedWitness> Packed);
