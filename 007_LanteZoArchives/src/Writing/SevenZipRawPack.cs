/*
 * Describes one packed stream by its byte offset, length and optional CRC-32.
 */
namespace LanteZo.Archives.Writing;

internal sealed record SevenZipRawPack(long Offset, long Length, uint? Crc32);
