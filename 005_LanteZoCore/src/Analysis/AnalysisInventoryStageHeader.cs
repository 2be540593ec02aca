/*
 * Header of an imported inventory stage, pairing the historical manifest with coverage and issue
 * totals per measurement state.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

internal sealed record AnalysisInventoryStageHeader(AnalysisInventoryFormat.Manifest Historical,
    AnalysisCoverageRecord Coverage,
    ImmutableDictionary<MeasurementState, ulong> IssueTotals) {
    internal AnalysisOrigin Origin => AnalysisOrigin.ImportedInventory;
    /// <summary>
    /// Taint is derived from the historical manifest's taint through AnalysisPrivacy.Imported.
    /// </summary>
    internal AnalysisTaint Taint => AnalysisPrivacy.Imported(Historical.Taint);
}
