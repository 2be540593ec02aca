namespace LanteZo.Archives.Cab;

/// <summary>
/// A cabinet found inside a host file (a PE image): where its bytes start, how many there are,
/// the file name it is listed under and a description of where it was found.
/// </summary>
internal sealed record HostCabinet(long Start, long Length, string Name, string Details);
