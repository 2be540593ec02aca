using LanteZo.Core.HiddenData;

namespace LanteZo.Core.Resources;

/// <summary>Streaming sink. AddBatch receives entries as data arrives, and Whole
/// distinguishes a complete listing from a bounded sample. The optional members have
/// benign defaults so sinks that are never shown can stream without them.</summary>
public interface IEnumerationSink
{
    void AddBatch(ReadOnlySpan<EntryData> entries);
    void ReportIssue(string message);
    /// <summary>
    /// Notes are dropped by default; issues have no default and every sink must handle them.
    /// </summary>
    void ReportNote(string message) { }
    /// <summary>Progress that belongs in the status bar - not in the listing. A count
    /// is not data, so progress flows here only; sinks override this to surface it.</summary>
    void ReportProgress(string text) { }

    /// <summary>A WHOLE level was listed, so the result may be committed and cached. A
    /// capped sample is false even when nothing was dropped (over-fetch): completeness
    /// is about the request's ceiling, never whether the level held exactly that many.</summary>
    bool Whole => false;

    /// <summary>The result was actually shown live (not discarded as stale), so the
    /// sink owns its lifetime: it must Dispose when it finishes or is abandoned.
    /// Sinks nobody shows don't implement it.</summary>
    bool Shown => false;
    bool IncludeBirthTimes => false;
    /// <summary>Whether supplementary extended-attribute values are included in the
    /// listing. Ordinary EA listings and value streams remain opt-in.</summary>
    bool IncludeSupplementaryEaValues => false;
    /// <summary>
    /// The inventory is discarded unless a sink overrides this.
    /// </summary>
    void ReportSupplementaryInventory(HiddenInventory inventory) { }

    /// <summary>
    /// By default a left-out count becomes an issue, so a sink that doesn't override it still
    /// treats the listing as flawed.
    /// </summary>
    void ReportNamesLeftOut(int count, string message) => ReportIssue(message);

    /// <summary>
    /// Sinks that are never shown release the work at once instead of keeping it alive.
    /// </summary>
    void WhileShown(IDisposable work) => work.Dispose();
}
