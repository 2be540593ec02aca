namespace LanteZo.Core.Records;

/// <summary>What kind of file-system object a details snapshot describes.</summary>
public enum FileObjectKind
{
    Unknown,
    File,
    Directory,
    SymbolicLink,
    /// <summary>The current directory itself, named by "." or "..".</summary>
    Cwd,
}
