/*
 * Defines event arguments that tell listeners whether only column widths changed, a per-row
 * context record carrying entry identity and location for metadata reads, and a cell presentation
 * value whose inspection text falls back from an override, to the cell text, to a hint, to
 * "(none)".
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LanteZo.Core.Listing;
using LanteZo.Core.Metadata;
using LanteZo.Core.Resources;

namespace LanteZo.App.ViewModels;

public sealed class ColumnsChangedEventArgs : EventArgs
{
    public bool WidthsOnly { get; }
    public static ColumnsChangedEventArgs Other { get; } = new(false);
    public static ColumnsChangedEventArgs Widths { get; } = new(true);

    /// <summary>
    /// The private constructor leaves the two static instances as the only ones.
    /// </summary>
    private ColumnsChangedEventArgs(bool widthsOnly) => WidthsOnly = widthsOnly;
}

internal sealed record MetadataRowContext(
    EntryStore? Store,
    int StoreIndex,
    string Name,
    EntryKind Kind,
    string Path,
    string DeviceKey,
    bool SlowLocation);

internal readonly record struct MetadataCellPresentation(
    MetadataState State,
    string Text,
    string Detail,
    bool Applicable = true,
    bool NeedsExplanation = false,
    string? InspectionOverride = null,
    bool Quiet = false,
    bool DetailLines = false)
{
    public const string NotRead = "(not read yet: bring the row into view and scroll the column into view, or use View → Analyze folder)";

    /// <summary>
    /// The third positional argument sets Applicable to false.
    /// </summary>
    public static MetadataCellPresentation Inapplicable => new(MetadataState.Inapplicable, "", "", false);

    /// <summary>
    /// With empty Text, NotRequested yields the NotRead hint and any other state yields "(none)".
    /// </summary>
    public string InspectionValue =>
        InspectionOverride
        ?? (Text.Length > 0 ? Text : State == MetadataState.NotRequested ? NotRead : "(none)");
}
