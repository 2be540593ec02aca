namespace LanteZo.Recovery;

/// <summary>
/// Recovered bytes that cannot be produced as the evidence describes them: a compressed unit whose
/// data no longer decodes. Not an <see cref="IOException"/>: the image itself was read fine.
/// </summary>
public sealed class RecoveryDataException(string message, Exception? inner = null) : Exception(message, inner);
