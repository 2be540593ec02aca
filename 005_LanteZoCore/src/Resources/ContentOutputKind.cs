namespace LanteZo.Core.Resources;

/// <summary>What content is opened for when its bytes leave LanteZo in clear form.</summary>
public enum ContentOutputKind
{
    /// <summary>Written as a copy to another location.</summary>
    Copy,
    /// <summary>Packed into an archive.</summary>
    Archive,
    /// <summary>Handed to another program or the clipboard.</summary>
    Export,
}
