/*
 * Builds report rows for accounting groups and their members. Group makes a header row whose path
 * metadata is synthetic and carries the group label. Member wraps a real member path with the
 * totals assigned to it. Logical turns one member into logical-size totals.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

internal static class AnalysisReportGroupRows
{
    /// <summary>
    /// Shared-across-groups headers are marked as references, and directory-allocation headers have
    /// no applicable logical size. A header has unmeasured logical evidence when any member file's
    /// length is unknown.
    /// </summary>
    internal static AnalysisReportRow Group(AnalysisDatasetGroup group) => new(
        new AnalysisPathMetadata(0, "", 0, group.Definition.Label, AnalysisKind.Special, null, null, null, null, MeasurementState.Known, true, "utf8", [], null, null),
        null, group.Totals, group.MemberLogical, false, false, false)
    {
        IsAccountingGroup = true,
        IsAccountingReference = group.Kind == AnalysisGroupKind.SharedAcrossGroups,
        LogicalNotApplicable = group.Kind == AnalysisGroupKind.DirectoryAllocation,
        HasUnmeasuredEvidence = !group.Totals.Missing.IsEmpty,
        HasUnmeasuredLogicalEvidence = group.MemberLogical.UnknownFiles > 0
    };
    /// <summary>
    /// The flag argument is true when the member's metadata state is neither Read nor Excluded.
    /// Logical size applies only to files.
    /// </summary>
    internal static AnalysisReportRow Member(AnalysisDatasetGroupRow row, string location, bool reference) => new(
        row.Member.Path, location, row.Assigned, Logical(row.Member),
        row.Member.Path.MetadataState is not MeasurementState.Read and not MeasurementState.Excluded, row.SharedElsewhere, false)
    {
        IsAccountingReference = reference,
        LogicalNotApplicable = row.Member.Path.Kind != AnalysisKind.File,
        HasUnmeasuredEvidence = !row.Assigned.Missing.IsEmpty,
        HasUnmeasuredLogicalEvidence = row.Member.Path.Kind == AnalysisKind.File && !row.Member.LogicalLength.IsKnown
    };
    /// <summary>
    /// A file counts as one file with its length, or 0 if the length is unknown. An unknown length
    /// is also tallied once under its MeasurementState. Folders and other non-files contribute
    /// nothing.
    /// </summary>
    internal static AnalysisLogicalTotals Logical(AnalysisDatasetGroupMember member) => member.Path.Kind == AnalysisKind.File
        ? new AnalysisLogicalTotals(member.LogicalLength.Value ?? 0, 1, member.LogicalLength.IsKnown ? ImmutableDictionary<MeasurementState, ulong>.Empty :
            ImmutableDictionary<MeasurementState, ulong>.Empty.Add(member.LogicalLength.State, 1))
        : new AnalysisLogicalTotals(0, 0, ImmutableDictionary<MeasurementState, ulong>.Empty);
}
