/*
 * Sizes, digest, CRC, matcher counts and method from one RAR5 encoding pass.
 */
namespace LanteZo.Archives.Writing;

internal sealed record Rar5EncodedContent(
    long Length,
    long PackedLength,
    string Sha256,
    uint Crc32,
    long Matches,
    long Comparisons,
    int Method);
