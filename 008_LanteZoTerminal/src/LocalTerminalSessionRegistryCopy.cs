/*
 * A pending registry value copy is held here: source and target each carry their own listing, key
 * and generation, while the focused store and value name are shared.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    private sealed record RegistryValueCopyDraft(
        ListingModel SourceListing,
        ListingModel TargetListing,
        Location SourceKey,
        Location TargetKey,
        int SourceGeneration,
        int TargetGeneration,
        int FocusedStore,
        string Name);
}
