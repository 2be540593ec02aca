namespace LanteZo.App.Controls;

/// <summary>What a list column shows: one of the item's own fields, or a named metadata value.</summary>
public enum ColumnField
{
    Attributes,
    Created,
    Metadata
}

/// <summary>One column of the list: its field and, for a metadata column, the metadata's id.</summary>
public sealed record ColumnSpec(ColumnField Field, string? MetadataId = null);
