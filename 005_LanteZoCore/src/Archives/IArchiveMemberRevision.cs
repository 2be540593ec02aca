namespace LanteZo.Core.Archives;

/// <summary>The listing revision an archive member was read at, and why it cannot be changed, if it cannot.</summary>
public interface IArchiveMemberRevision
{
    string ArchiveRevision { get; }
    string ArchiveMutationProblem { get; }
}
