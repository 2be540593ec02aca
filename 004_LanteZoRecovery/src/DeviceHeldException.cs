namespace LanteZo.Recovery;

/// <summary>
/// A disk could not be held exclusively for a scan: Linux says something else has it open
/// (a mounted partition, a device mapper, another holder). Its message says so in full.
/// </summary>
public sealed class DeviceHeldException(string message, Exception? inner = null) : IOException(message, inner);
