using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>Publication succeeded after immutable bytes became independent.</summary>
internal sealed record AnalysisHistoryPinResult(
    AnalysisInventoryReceipt Receipt,
    string Detail);

/// <summary>
/// Independent bytes exist, but closure could not confirm the rolling store or
/// inventory had released their access. No recovery apply or deletion is run.
/// </summary>
internal sealed class AnalysisHistoryPinException : IOException
{
    /// <summary>
    /// The receipt travels with the failure so callers can still locate the published copy although
    /// its cleanup was not confirmed.
    /// </summary>
    public AnalysisHistoryPinException(
        AnalysisInventoryReceipt receipt,
        Exception inner)
        : base(
            "The named copy was published, but its final cleanup could not be "
            + "confirmed. Keep it and inspect the named store before retrying.",
            inner)
    {
        Receipt = receipt;
    }

    internal AnalysisInventoryReceipt Receipt { get; }
}
