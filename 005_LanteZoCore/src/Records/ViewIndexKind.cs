namespace LanteZo.Core.Records;

/// <summary>Which NTFS view index is read: $ObjId:$O (object IDs) or $Reparse:$R (reparse points).</summary>
public enum ViewIndexKind
{
    Objects,
    Reparse,
}
