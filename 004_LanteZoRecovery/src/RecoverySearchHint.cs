namespace LanteZo.Recovery;

/// <summary>
/// What a full-volume search would involve, for someone about to wait at all.
/// </summary>
/// <param name="Kind">What enables a search on this volume; say none when nothing does.</param>
/// <param name="Bytes">Searchable bytes.</param>
/// <param name="Searched">The holder has already searched.</param>
/// <param name="OpenListings">How many listings are open.</param>
public readonly record struct RecoverySearchHint(RecoverySearchKind Kind, long Bytes, bool Searched, int OpenListings);
