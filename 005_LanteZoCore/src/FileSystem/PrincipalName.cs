namespace LanteZo.Core.FileSystem;

/// <summary>The outcome of naming a principal: its name and account type, or why there is none.</summary>
public sealed record PrincipalName(NameStatus Status, string? Name = null, string? Type = null, string? Message = null);

/// <summary>Where the lookup of a principal's name stands.</summary>
public enum NameStatus
{
    /// <summary>No name is cached and none was asked for.</summary>
    Missing,
    Pending,
    Resolved,
    Named,
    Read,
    NotFound,
    NoLocalName,
    Unresolvable,
    Unavailable,
    Apart,
    Failed,
}
