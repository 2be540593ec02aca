using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>One recorded file or folder that could not be read, its ancestors up to the root, and the issue recorded for it.</summary>
public sealed record AnalysisDatasetUnreadItem(AnalysisNode Node, ImmutableArray<AnalysisNode> Ancestors, AnalysisIssue Issue);

/// <summary>
/// A bounded page of unread items. Total counts every qualifying item, including those beyond the
/// page; IssuesSampled says the result kept only a sample of its issues, so more may exist.
/// </summary>
public sealed record AnalysisDatasetUnreadItems(ImmutableArray<AnalysisDatasetUnreadItem> Items, int Total, bool IssuesSampled);
