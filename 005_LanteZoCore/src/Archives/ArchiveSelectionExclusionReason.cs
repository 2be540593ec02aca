namespace LanteZo.Core.Archives;

/// <summary>Why one entry of a local selection is left out of an archive; the number indexes the exclusion counts.</summary>
public enum ArchiveSelectionExclusionReason
{
    /// <summary>The archive cannot store the entry's name exactly.</summary>
    UnrepresentableName,
    /// <summary>A symbolic link, which is not followed.</summary>
    Link,
    /// <summary>A reparse point, device, pipe, socket or other object that is not a file or folder.</summary>
    Unsupported,
}
