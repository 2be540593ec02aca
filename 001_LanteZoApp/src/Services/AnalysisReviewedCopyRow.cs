using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

// Immutable selected-file metadata for the one Reviewed copy task.
internal sealed record AnalysisReviewedCopyRow(
   ulong PathId,
   string DisplayPath,
   string Name,
   long Bytes,
   int Streams,
   string Refusal);
