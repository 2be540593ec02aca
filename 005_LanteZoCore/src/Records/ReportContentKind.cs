namespace LanteZo.Core.Records;

/// <summary>Whether a report holds only metadata or also excerpts of the item's data.</summary>
public enum ReportContentKind
{
    MetadataOnly,
    /// <summary>It holds stream or extended-attribute excerpts, so writing it out can disclose content.</summary>
    Payload,
}
