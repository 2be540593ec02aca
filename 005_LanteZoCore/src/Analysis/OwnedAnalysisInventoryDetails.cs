namespace LanteZo.Core.Analysis;

/// <summary>Exact proposal or deletion detail reviewed by the private-history mutation port.</summary>
public sealed record OwnedAnalysisInventoryDetails(Guid ProfileId, Guid CatalogId, AnalysisSavedEntry Entry, long Bytes, DateTimeOffset StartedUtc, DateTimeOffset ObservedUtc, AnalysisTaint Taint, string Sha256, ulong Records);
