namespace LanteZo.Recovery;

/// <summary>
/// Where a volume lies on its device and how it was found: a partition table entry, the backup
/// GPT, the whole device, or a search. <paramref name="DamagedStart"/> says its first sector is
/// unreadable as a boot sector and its file system is read from that sector's backup.
/// </summary>
public sealed record VolumeSlot(long Offset, long Length, VolumeOrigin Origin, string Found, bool DamagedStart = false);
