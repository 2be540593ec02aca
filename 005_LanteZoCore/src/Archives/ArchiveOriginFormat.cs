namespace LanteZo.Core.Archives;

/// <summary>Where and how the download origin of a file is stored on its platform.</summary>
public enum ArchiveOriginFormat
{
    Standard,
    WindowsZoneIdentifier,
    WindowsStreamMeta,
    LinuxOriginUrl,
    MacQuarantine,
    ZoneIdentifierByte = WindowsZoneIdentifier,
    UnixXdgOriginExtendedAttribute = LinuxOriginUrl,
    LinuxUnixUrl = LinuxOriginUrl,
    UnixXdgOriginMacExtendedAttribute = MacQuarantine,
    MacUnixUrl = MacQuarantine,
}
