namespace LanteZo.Recovery;

/// <summary>
/// What a deleted folder holds, by the holder's own evidence.
/// </summary>
/// <param name="Partial">Children with a partly lost extent.</param>
/// <param name="Uncertain">Children with no confirmed usable extent.</param>
/// <param name="Incomplete">Listing attempts that failed.</param>
public readonly record struct RecoveryInside(int Partial, int Uncertain, int Incomplete = 0);
