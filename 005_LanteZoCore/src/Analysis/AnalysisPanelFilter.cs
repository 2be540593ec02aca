using System.Text.Json;
using System.Text.Json.Nodes;
using LanteZo.Core.Selection;

namespace LanteZo.Core.Analysis;

/// <summary>Captures and evaluates the view-only pattern a custom panel filters its analysis with.</summary>
/// <remarks>
/// The mask is stored as a JSON snapshot through its own public snapshot methods and restored through
/// <see cref="Mask.TryRestoreSnapshot"/>, with size and depth limits applied before parsing. It never
/// changes any column, sort direction, or analysis product.
/// </remarks>
internal static class AnalysisPanelFilter
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes, not chars.
    /// </summary>
    private const int MaximumSnapshotBytes = 8192;

    /// <summary>Captures this mask's current display state as the one JSON value a panel stores.</summary>
    /// <returns><see langword="null"/> when there is no mask or snapshot, or when the serialized form
    /// exceeds the snapshot size limit.</returns>
    internal static string? Capture(Mask mask)
    {
        // A null mask or a null snapshot yields null here, not an exception.
        var json = mask?.CaptureSnapshot(false)?.ToJsonString();
        if (json is null || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumSnapshotBytes)
        {
            return null;
        }
        return json;
    }

    /// <summary>Rebuilds an evaluation-ready mask from a value <see cref="Capture"/> produced.</summary>
    /// <exception cref="FormatException">The snapshot is empty, exceeds the display filter limits, or
    /// could not be read.</exception>
    internal static Mask Restore(string snapshot)
    {
        // A plain length comparison first, so an over-length stored value never reaches the encoder or parser.
        if (snapshot.Length > MaximumSnapshotBytes || snapshot.Length == 0 ||
            System.Text.Encoding.UTF8.GetByteCount(snapshot) > MaximumSnapshotBytes ||
            !AnalysisPrivateInventoryStore.WellFormedText(snapshot))
        {
            throw new FormatException("The captured panel filter exceeds the display filter limits.");
        }
        try
        {
            // MaxDepth 32 bounds nesting. A parse failure, a false result or a null mask all fall
            // through to the FormatException below.
            if (Mask.TryRestoreSnapshot(JsonNode.Parse(
                    snapshot,
                    documentOptions: new JsonDocumentOptions { MaxDepth = 32 }),
                    out var mask,
                    false) &&
                mask is not null)
            {
                return mask;
            }
        }
        catch (JsonException)
        {
        }
        throw new FormatException("The captured panel filter could not be read.");
    }

    /// <summary>Reports one node's truth-qualified membership against a current mask.</summary>
    /// <returns><see cref="AnalysisTruth.True"/> / <see cref="AnalysisTruth.False"/>
    /// mirror <see cref="Mask.Shows"/>'s own answer for that node's kind; a node whose stored name has
    /// no lossless text answers <see cref="AnalysisTruth.Unknown"/>.</returns>
    internal static AnalysisTruth Match(Mask mask, AnalysisNode node)
    {
        // A name without lossless text answers Unknown rather than being matched in a lossy form.
        if (!AnalysisRawNames.HasLosslessText(node))
        {
            return AnalysisTruth.Unknown;
        }
        return mask.Shows(node.Name.AsSpan(), node.Kind is AnalysisKind.Directory)
            ? AnalysisTruth.True
            : AnalysisTruth.False;
    }
}
