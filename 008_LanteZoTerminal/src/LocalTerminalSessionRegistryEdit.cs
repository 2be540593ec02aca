/*
 * A pending registry value edit is held as an immutable record of listing, parent location,
 * generation, focused store and value name.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    private sealed record RegistryValueEditDraft(
        ListingModel Listing,
        Location Parent,
        int Generation,
        int FocusedStore,
        string Name);
}
