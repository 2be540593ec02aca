namespace LanteZo.Core.Analysis;

/// <summary>
/// An entry that could not be observed. State says why it is missing (Changed, Excluded,
/// Failed ...) and IssueCode names the issue recorded for it.
/// </summary>
public sealed class AnalysisEntryUnavailableException(MeasurementState state, string issueCode)
    : IOException($"The entry is unavailable ({issueCode}).")
{
    public MeasurementState State { get; } = state;
    public string IssueCode { get; } = issueCode;
}
