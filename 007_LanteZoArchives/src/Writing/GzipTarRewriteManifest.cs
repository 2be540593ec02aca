#nullable enable

namespace LanteZo.Archives.Writing;

// A TAR rewrite manifest plus the gzip header's operating-system and extra-flags bytes.
internal sealed record GzipTarRewriteManifest(TarRewriteManifest Tar, byte OperatingSystem, byte ExtraFlags);
