namespace LanteZo.Core.Records;

/// <summary>What an observed fact belongs to.</summary>
public enum FactScope
{
    /// <summary>The directory entry or file object itself.</summary>
    Entry,
    /// <summary>The main data stream of a file.</summary>
    MainData,
    /// <summary>A default a directory gives the items created in it.</summary>
    DirectoryPolicy,
    /// <summary>The volume the item lies on.</summary>
    Volume,
}
