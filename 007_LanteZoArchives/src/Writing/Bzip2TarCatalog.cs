/*
 * Pairs a tar catalog with the bzip2 block size it was written with.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record Bzip2TarCatalog(TarWriteCatalog Tar, byte BlockSize);
