using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Resources;

internal interface IUnprotectedContentOutput
{
    /// <summary>Checks that the location may be used as a clear (unprotected) output
    /// source for the given kind of output.</summary>
    void RequireClearOutputSource(Location location, ContentOutputKind kind);

    /// <summary>Opens unprotected content for output together with an optional EFS
    /// observation; the default reports none.</summary>
    IContentSource OpenUnprotectedOutput(ItemRef item, ContentOutputKind kind,
        out OutputEfsObservation? provenance)
    {
        // The default reports no EFS observation and defers to the overload below.
        provenance = null;
        return OpenUnprotectedOutput(item, kind);
    }

    /// <summary>
    /// Implementers must supply this; the provenance overload calls it unless overridden.
    /// </summary>
    IContentSource OpenUnprotectedOutput(ItemRef item, ContentOutputKind kind);
}
