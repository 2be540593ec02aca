/*
 * Immutable records for access entries and a summary adding DACL text and findings.
 */
namespace LanteZo.Core.Records;

public sealed record AccessEntry(string Type, string Who, string Rights,
    string AppliesTo, bool Inherited);
public sealed record AccessSummary(IReadOnlyList<AccessEntry> Entries,
    string Dacl, IReadOnlyList<RecordFinding> Findings);
