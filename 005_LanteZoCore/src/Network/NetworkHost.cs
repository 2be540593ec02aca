using System.Net;

namespace LanteZo.Core.Network;

/// <summary>
/// A computer found on the local network. Source names who announced it ("WS-Discovery",
/// "Bonjour", or "known" for a host reached before); Detail and Address may be unknown.
/// </summary>
public sealed record NetworkHost(string Source, string? Detail, IPAddress? Address);
