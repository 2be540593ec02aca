/*
 * Declares the private data shapes the session keeps for its views and drafts. Immutable records
 * carry computed values such as property snapshots, quick-view text, device checks, registry
 * drafts and copy evidence. Small classes hold per-view state that can change, such as scroll,
 * page and choice.
 */
using LanteZo.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Recovery;
using LanteZo.Recovery.Unix;
using Terminal.Gui.Configuration;
using Terminal.Gui.Drawing;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using LanteZo.Core;
using UiKey = Terminal.Gui.Input.Key;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// CreatedUtc is nullable, so a snapshot can lack a creation time while modified and accessed
    /// times are always set.
    /// </summary>
    private sealed record PropertySnapshot(
        UnixStat Stat, TerminalEntryFacts Facts, DateTime ModifiedUtc, DateTime AccessedUtc, DateTime? CreatedUtc);
    private sealed record QuickViewContent(
        string Key, string Title, string Facts, IReadOnlyList<(string Text, FrameTone Tone)> Lines);
    /// <summary>
    /// Device, Name and Authorize are fixed at construction; only Checking and Opening can change
    /// afterwards.
    /// </summary>
    private sealed class DeviceScanView(UnixBlockDevice device, string name, bool authorize)
    {
        internal UnixBlockDevice Device { get; } = device;
        internal string Name { get; } = name;
        internal bool Authorize { get; } = authorize;
        internal bool Checking { get; set; }
        internal bool Opening { get; set; }
    }
    /// <summary>
    /// CensusUnknown defaults to false, so callers may leave it out.
    /// </summary>
    private sealed record DeviceCheck(
        UnixBlockDevice Device, string Name, bool Authorize, string Refusal, bool CensusUnknown = false);
    private sealed class RecoveryEvidenceView(
        Location location, EntryData entry)
    {
        internal Location Location { get; } = location;
        internal EntryData Entry { get; } = entry;
        internal int Scroll;
        /// <summary>
        /// Page starts at 1, while Scroll starts at 0.
        /// </summary>
        internal int Page = 1;
        internal bool PageUp;
    }
    private sealed class RecoverySearchView(
        Location location, IReadOnlyList<RecoverySearchKind> kinds)
    {
        internal Location Location { get; } = location;
        internal IReadOnlyList<RecoverySearchKind> Kinds { get; } = kinds;
        internal int Choice;
    }
    private sealed record RegistryCreateDraft(
        ListingModel Listing, Location Parent, int Generation, string Name);
    /// <summary>
    /// Source and target each keep their own listing, parent and generation.
    /// </summary>
    private sealed record RegistryKeyCopyDraft(
        ListingModel SourceListing, ListingModel TargetListing,
        Location SourceParent, Location TargetParent, int SourceGeneration,
        int TargetGeneration, int FocusedStore, string Name);
    private sealed record RegistryKeyCopyEvidence(
        string Digest, int Keys, int Values, long Bytes);
}
