/*
 * Outcome of a page search: match found, optional count, count complete.
 */
namespace LanteZo.App.Controls;

public readonly record struct PageFindResult(bool Found, int? MatchCount = null, bool CountComplete = false);
