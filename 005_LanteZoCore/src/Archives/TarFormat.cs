namespace LanteZo.Core.Archives;

/// <summary>The TAR dialect byte of the TAR feature image.</summary>
public enum TarFormat : byte
{
    Ustar = 1,
    Pax = 2,
}
