namespace LanteZo.Core.Records;

/// <summary>What a full details read may acquire.</summary>
public enum FileDetailsPolicy
{
    /// <summary>Metadata only: no stream content, no extended-attribute values.</summary>
    MetadataOnly,
}
