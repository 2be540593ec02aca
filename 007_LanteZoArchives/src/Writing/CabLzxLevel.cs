namespace LanteZo.Archives.Writing;

/// <summary>
/// How hard the LZX encoder parses, numbered as the CAB profile's compression levels: an LZX
/// profile takes level 2 (Normal) or 3 (Best).
/// </summary>
internal enum CabLzxLevel
{
    Normal = 2,
    Best = 3,
}
