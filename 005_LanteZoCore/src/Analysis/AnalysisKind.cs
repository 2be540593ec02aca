/*
 * Labels the kind of a measured namespace entry. Regular, Folder, SpecialEntry and
 * MftInlineDataFile are aliases of earlier members.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Kind of a measured namespace entry.</summary>
public enum AnalysisKind
{
    Unknown,
    File,
    Directory,
    Special,
    Link,
    Regular = File,
    Folder = Directory,
    SpecialEntry = Special,
    Hardlink,
    Virtual,
    Unavailable,
    InlineMftFile,
    MftInlineDataFile = InlineMftFile
}
