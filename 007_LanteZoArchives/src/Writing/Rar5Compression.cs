namespace LanteZo.Archives.Writing;

/// <summary>
/// The RAR5 encoder's preset, numbered as the profile's compression levels 0 to 5. Store (0)
/// writes the data as is.
/// </summary>
internal enum Rar5Compression
{
    Store = 0,
    Fastest = 1,
    Fast = 2,
    Normal = 3,
    Good = 4,
    Best = 5,
}
