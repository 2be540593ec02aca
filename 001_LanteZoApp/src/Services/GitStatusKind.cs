namespace LanteZo.App.Services;

/// <summary>The git state of a listed entry, from no repository to a conflict.</summary>
public enum GitStatusKind
{
    None,
    Clean,
    Unknown,
    Untracked,
    Added,
    Modified,
    Commit,
    Conflicted,
}
