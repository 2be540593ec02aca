namespace LanteZo.Core.Archives;

/// <summary>Which archive object a listed member was read from, so a later job can check it is still the same.</summary>
public interface IArchiveSourceEvidence
{
    string ArchiveSourceToken { get; }
    string ArchiveSourceIdentity { get; }
}
