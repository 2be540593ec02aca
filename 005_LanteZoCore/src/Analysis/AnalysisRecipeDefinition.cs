using System;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Describes one standard analysis recipe and its documented rule.
/// </summary>
/// <param name="Recipe">The standard recipe.</param>
/// <param name="Id">The recipe identifier.</param>
/// <param name="Version">The recipe version.</param>
/// <param name="Title">A user-facing title.</param>
/// <param name="Rule">The rule represented by this recipe.</param>
/// <param name="Limitations">The limitations of the derived evidence.</param>
public sealed record AnalysisRecipeDefinition(
    AnalysisMetadataRecipe Recipe,
    string Id,
    int Version,
    string Title,
    string Rule,
    string Limitations);

/// <summary>
/// Defines the scope on which a standard analysis recipe may operate.
/// </summary>
/// <param name="Recipe">The standard recipe to evaluate.</param>
/// <param name="RootIds">Inventory root identifiers.</param>
/// <param name="MinimumBytes">An optional minimum byte length.</param>
/// <param name="MinimumAgeDays">An optional minimum age in days.</param>
public sealed record AnalysisRecipeRequest(
    AnalysisMetadataRecipe Recipe,
    ImmutableArray<string> RootIds,
    UInt128? MinimumBytes = null,
    int? MinimumAgeDays = null);

/// <summary>
/// Explains one derived analysis result.
/// </summary>
/// <param name="Match">The finding returned by a standard recipe.</param>
/// <param name="Evidence">Evidence explaining the finding.</param>
public readonly record struct AnalysisRecipeFinding(
    AnalysisRecipeMatch Match,
    string? Evidence = null,
    ulong? ContextPath = null,
    ulong? MarkerPath = null,
    ulong? AdditionalMarkerPath = null);
