namespace LanteZo.Recovery.Unix;

/// <summary>
/// Represents a block device via a built-in model with easier named properties.
/// </summary>
/// <param name="Device">The device name as it appears in '/dev'.</param>
/// <param name="Length">The length of the block device.</param>
/// <param name="Model">The model of the device if available.</param>
/// <param name="Bus">The bus the device is attached to if available.</param>
/// <param name="Disk">The name of the disk that contains this device.</param>
public sealed record UnixBlockDevice(
  string Device,
  long Length,
  string Model,
  string Bus,
  bool Removable,
  string Disk,
  IReadOnlyList<string> MountPoints,
  string FileSystem) {

  /// <summary>
  /// Just the block devices name from the <see cref="Device"/>.
  /// </summary>
  public string Name => Path.GetFileName(Device);

  /// <summary>
  /// Flag for if this block device is a software raid device (md***) or a lvm device.
  /// </summary>
  public bool IsLayeredVolume { get; init; }

  /// <summary>
  /// The device ID for this block device.
  /// </summary>
  public string? Identity { get; init; }
}
