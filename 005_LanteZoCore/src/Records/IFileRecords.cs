namespace LanteZo.Core.Records;

/// <summary>Reads file-system records and details of one item, natively where the platform can.</summary>
public interface IFileRecords
{
    /// <summary>Whether this system reads file-system records at all.</summary>
    bool IsSupported { get; }

    /// <summary>The item's file-system record, as a technical report.</summary>
    LanteZo.Core.Inspect.InspectionReport Read(string path, CancellationToken ct);

    /// <summary>The cheap summary of the item.</summary>
    FileDetailsSnapshot ReadSummary(string path, CancellationToken ct);

    /// <summary>The summary and the full record, within what the policy lets the read acquire.</summary>
    FileDetailsReport ReadFull(string path, FileDetailsPolicy policy, CancellationToken ct);
}
