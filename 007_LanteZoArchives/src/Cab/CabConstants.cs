using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

/// <summary>Values the PE cabinet search compares against.</summary>
internal static class CabConstants
{
    /// <summary>The PE resource type RT_RCDATA, under which installers usually store cabinets.</summary>
    internal const int RcDataResourceType = 10;

    /// <summary>The CFHEADER flag saying the header carries reserve fields.</summary>
    internal const ushort FlagReservePresent = CabFormat.FlagReservePresent;
}
