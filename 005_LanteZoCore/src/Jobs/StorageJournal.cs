/*
 * Defines the journal header and root records, plus a holder that owns the journal stream and an
 * optional charge. The EFS header fields are left out of the JSON when they are null or false.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed record StorageJournalRoot(int SourceIndex,int PinIndex,string Path,StorageObservation Observation);

internal sealed record StorageJournalHeader(Guid JobId,DateTime CreatedUtc,StorageAction Action,StorageScope Scope,
    Guid ReviewRevision,ImmutableArray<StorageJournalRoot> Roots)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsConsent? EfsConsent { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool RequiresEfsRecoveryEvidence { get; init; }
}

internal sealed class StorageJournalFile : IDisposable
{
    private readonly FileStream stream;IDisposable? _charge;
    public StorageJournalFile(FileStream stream,IDisposable? charge){this.stream=stream;_charge=charge;}
    internal FileStream Stream=>stream;
    /// <summary>
    /// The stream is disposed first, and the charge is still released if that throws. The exchange
    /// ensures the charge is disposed at most once across repeated Dispose calls.
    /// </summary>
    public void Dispose(){try{stream.Dispose();}finally{Interlocked.Exchange(ref _charge,null)?.Dispose();}}
}
