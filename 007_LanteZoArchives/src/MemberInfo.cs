namespace LanteZo.Archives;

/// <summary>
/// One listed archive member. Index is the reader's own number for it, which Open takes back;
/// Details is the reader's short description of how the member is stored.
/// </summary>
internal sealed record MemberInfo(
    int Index,
    string Name,
    MemberKind Kind,
    long Size,
    long PackedSize,
    DateTime? Modified,
    bool Encrypted,
    string? LinkTarget,
    string? Details);
