#nullable enable

namespace LanteZo.Archives.Writing;

// A TAR catalog plus the gzip header's operating-system and extra-flags bytes.
internal sealed record GzipTarCatalog(TarWriteCatalog Tar, byte OperatingSystem, byte ExtraFlags);
