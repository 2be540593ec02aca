/*
 * Immutable record identifying an input by id, with its length and SHA-256 text.
 */
namespace LanteZo.Archives.Writing;

internal sealed record SevenZipInputDescriptor(int Id, long Length, string Sha256);
