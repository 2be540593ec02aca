using System.Collections.Generic;
using System.Threading;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Services;

/// <summary>One exact, confirmable retained-file cleanup review.</summary>
internal interface IArchiveRetainedCleanupReview : System.IDisposable
{
    /// <summary>
    /// Default texts. An implementation that declares a public member with the same name, as the
    /// discard review does, supplies the text that is read through this interface.
    /// </summary>
    string Title { get { return "Review archive cleanup"; } }
    string ArchiveHeading { get { return "Keep this archive: "; } }
    string ArchivePath { get; }
    /// <summary>
    /// Holds only files seen present at review time. The implementations list the rest in
    /// ObservedAbsent, and some append a private folder path ending in a directory separator.
    /// </summary>
    IReadOnlyList<string> FilesToRemove { get; }
    IReadOnlyList<string> ObservedAbsent { get; }
    /// <summary>True when the approved keep option also removes the retained
    /// prior version.</summary>
    bool RemovesBackup { get; }
    string TargetDescription { get; }
    string KeepSummary { get { return "Keep current archive"; } }
    /// <summary>Capitalized confirm command for the dialog.</summary>
    string ActionLabel { get { return "Keep archive and clean up"; } }
    /// <summary>Text shown once the cleanup has finished.</summary>
    string CompletedText { get { return "Kept the reviewed archive and finished cleanup of its retained files."; } }
    void Execute(CancellationToken ct);
    void Finish();
    string Report(string outcome);
}
