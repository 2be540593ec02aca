/*
 * Immutable records that hold the details of copy work: receipts for copied artifacts, anonymous
 * copies and directories, pending cleanups, reviewed analysis steps and source-destination pairs.
 * Each compares by value.
 */
namespace LanteZo.Core.Jobs;

/// <summary>
/// BirthStamp and ExpectedLength stay null when omitted. FullPath resolves Artifact against the
/// current working directory on every read.
/// </summary>
public sealed record CopyArtifactReceipt(
    string Source, string Destination, string Artifact, string Identity, string? BirthStamp = null, long? ExpectedLength = null)
{
    /// <summary>The artifact's path made absolute, as shown to the user.</summary>
    public string FullPath => Path.GetFullPath(Artifact);
}

public sealed record CopyAnonymousReceipt(string Source, string Destination, string Identity);

public sealed record CopyDirectoryReceipt(string Path, string Identity);

public sealed record CopyCleanupPending(string Artifact, string Quarantine, string Identity, string BirthStamp);

public sealed record ReviewedAnalysisCopyReceipt(int Step, string Source, string Destination, StepOutcome? Outcome);

public sealed record FillDirectory(string Source, string Destination);
