/*
 * Maps a captured file to a stable group definition for each grouping dimension, and declares the
 * records that carry grouped results. Classify picks a value, label and family for the file.
 * Create turns the value into a key made of a versioned prefix plus the SHA-256 hex of its UTF-8
 * bytes, so equal values always give equal keys. Title names the dimensions, and
 * UsesNamespaceProjection marks the dimensions shown as a folder tree, which Classify refuses to
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace LanteZo.Core.Analysis;

public static class AnalysisGroupingRules
{
    /// <summary>
    /// Embedded in every key, so changing it changes every group key.
    /// </summary>
    public const int RuleVersion = 1;
    public static string Title(AnalysisGroupingDimension dimension)
        => dimension switch
        {
            AnalysisGroupingDimension.None => "No grouping",
            AnalysisGroupingDimension.FolderHierarchy => "Folder hierarchy",
            AnalysisGroupingDimension.FileType => "File-type family",
            AnalysisGroupingDimension.Extension => "Filename extension",
            AnalysisGroupingDimension.ModifiedAge => "Modification age at capture",
            AnalysisGroupingDimension.CapturedLocation => "Captured location",
            _ => throw new ArgumentOutOfRangeException(nameof(dimension)),
        };
    /// <summary>
    /// No grouping and Folder hierarchy both show the captured namespace tree, whose scopes are
    /// folders; only the other dimensions classify files into groups.
    /// </summary>
    public static bool UsesNamespaceProjection(AnalysisGroupingDimension dimension)
        => dimension is AnalysisGroupingDimension.None or AnalysisGroupingDimension.FolderHierarchy;
    /// <summary>
    /// Fixed definitions used by AnalysisGrouping for charges split across groups and for the self
    /// allocation of directories.
    /// </summary>
    internal static readonly AnalysisGroupDefinition Shared = Create("shared", "Shared across groups", "shared");
    internal static readonly AnalysisGroupDefinition Directory = Create("directory", "Directory allocation", "directory-allocation");
    public static AnalysisGroupDefinition Classify(AnalysisGroupingDimension dimension, AnalysisNode node,
        AnalysisObject? obj, SessionIdentity identity, IReadOnlyList<RootBinding> roots)
    {
        if (node.Kind != AnalysisKind.File) throw new ArgumentException("Grouping classification requires a real captured file entry.", nameof(node));
        switch (dimension)
        {
            case AnalysisGroupingDimension.FileType:
                {
                    // Names without lossless text are not classified by name and fall into the
                    // "unknown" family. Any family other than "other" must appear in the legend,
                    // or First throws.
                    string family = AnalysisRawNames.HasLosslessText(node) ? AnalysisClassification.Family(node.Name) : "unknown";
                    return Create("type:" + family, family == "other" ? "Other / unclassified extension" :
                        AnalysisChartColors.Legend(AnalysisColorDimension.FileType).First(c => c.Key == family).Label, family);
                }
            case AnalysisGroupingDimension.Extension:
                if (!AnalysisRawNames.HasLosslessText(node)) return Create("extension:unknown", "Unknown extension (raw name)", "unknown");
                // The extension is lowercased, and backslashes are doubled before the text is
                // passed to Display with a limit of 200.
                string raw = AnalysisNames.Extension(node.Name).ToLowerInvariant(),
                    label = raw.Length == 0 ? "No extension" : "." + AnalysisNames.Display(raw.Replace("\\", "\\\\", StringComparison.Ordinal), 200, true);
                // "none" and "value:" + extension keep an empty extension apart from every real
                // one. The family still comes from the full name.
                var result = Create("extension:" + (raw.Length == 0 ? "none" : "value:" + raw), label, AnalysisClassification.Family(node.Name));
                // A label ending in an ellipsis gets the last 12 hex characters of its key
                // appended, so distinct extensions that display the same stay apart.
                return !label.EndsWith('…') ? result : result with { Label = label + " [" + result.Key[^12..] + "]" };
            case AnalysisGroupingDimension.ModifiedAge:
                {
                    // Age is "unknown" when metadata is incomplete or the node is excluded.
                    // Otherwise the node's times are used, falling back to the object's when
                    // node.Times is null, and the precision falls back to 0.
                    string age = node.MetadataState != MeasurementState.Complete || !node.IncludedByPolicy ? "unknown" :
                        AnalysisChartColors.Age(node.Times is null ? obj?.ModifiedUtc : node.Times.ModifiedUtc,
                            node.Times?.ModifiedPrecisionTicks ?? obj?.ModifiedPrecisionTicks ?? 0, identity.ObservedUtc);
                    return Create("age:" + age, AnalysisChartColors.Legend(AnalysisColorDimension.ModifiedAge).First(c => c.Key == age).Label, "folder");
                }
            case AnalysisGroupingDimension.CapturedLocation:
                {
                    // The node's RootId must name one of the captured roots; otherwise this
                    // throws.
                    var root = roots.FirstOrDefault(r => r.Id == node.RootId) ?? throw new System.IO.InvalidDataException("The captured location is absent.");
                    return Create("location:" + root.Id, AnalysisNames.Display(root.Label, 160, false) + " [" +
                        AnalysisNames.Display(root.Id, 64, false) + "]", "folder");
                }
            case AnalysisGroupingDimension.FolderHierarchy:
                throw new ArgumentException("Folder hierarchy uses the captured namespace projection.", nameof(dimension));
            default:
                throw new ArgumentOutOfRangeException(nameof(dimension));
        }
    }
    internal static AnalysisGroupDefinition Create(string value, string label, string family)
        => new("group:" + RuleVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + System.Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))), value, label, family);
}

public sealed record AnalysisGroupSummary(
    AnalysisGroupDefinition Definition,
    AnalysisGroupKind Kind,
    AnalysisTotals Totals,
    AnalysisLogicalTotals Logical,
    ImmutableArray<ulong> Members,
    ImmutableArray<AnalysisGroupedCharge> Charges)
{
    /// <summary>
    /// Zero when the basis is incompatible. OnDisk also counts unverified bytes: with Known 100 and
    /// unverified 20, OnDisk gives 120 and any other metric gives 100.
    /// </summary>
    public System.UInt128 ChartArea(AnalysisMetric metric)
        => !Totals.CompatibleBasis ? (UInt128)0 : metric == AnalysisMetric.OnDisk
            ? checked(Totals.Known + Totals.IdentityUnverified)
            : Totals.Known;
}
public sealed record AnalysisGroupedCharge(AnalysisCharge Charge, string GroupKey);
public sealed record AnalysisGroupDefinition(string Key, string Value, string Label, string Family);

public sealed record AnalysisGroupingProjection(
    SessionIdentity Identity,
    AnalysisGroupingDimension Dimension,
    AnalysisMetric Metric,
    AnalysisTotals Totals,
    ImmutableArray<AnalysisGroupSummary> Groups,
    int RuleVersion = AnalysisGroupingRules.RuleVersion)
{
    /// <summary>
    /// Defaults to OrdinarySensitive unless an initializer sets it; AnalysisGrouping sets it by
    /// joining the snapshot and projection taints.
    /// </summary>
    public AnalysisTaint Taint { get; init; } = AnalysisTaint.OrdinarySensitive;
}

public sealed record AnalysisGroupChartRemainder(string Parent, int Skipped);
