namespace LanteZo.Core.Records;

/// <summary>What is known of one observed fact.</summary>
public enum FactState
{
    /// <summary>Nothing asked for it.</summary>
    NotInspected,
    Known,
    /// <summary>The fact does not exist for this item (a reparse tag of an ordinary file).</summary>
    NotApplicable,
    /// <summary>The file system or platform cannot tell it.</summary>
    Unsupported,
}
