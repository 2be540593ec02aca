using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

// Preview text shown for one primary read item, with the number of bytes it covers.
internal sealed record AnalysisPrimaryPreview(
   AnalysisPrimaryReadItem Item,
   int BytesShown,
   string Format,
   string Content);
