/*
 * Pending registry deletes are held as private immutable records nested in the session, with one
 * record for a value target and one for a key target.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    private sealed record RegistryValueDeleteDraft(
        ListingModel Listing,
        Location Parent,
        int Generation,
        int FocusedStore,
        string Name);

    /// <summary>
    /// This has the same fields as the value draft but is a separate type, so a key delete cannot
    /// be passed where a value delete is expected.
    /// </summary>
    private sealed record RegistryKeyDeleteDraft(
        ListingModel Listing,
        Location Parent,
        int Generation,
        int FocusedStore,
        string Name);

    /// <summary>
    /// Tallies a key's digest and its key, value, byte and link counts.
    /// </summary>
    private sealed record RegistryKeyDeleteEvidence(
        string Digest,
        int Keys,
        int Values,
        long Bytes,
        int Links);
}
