namespace LanteZo.Core.Archives;

/// <summary>The access the host grants a worker to one archive object.</summary>
public enum ArchiveObjectAccess
{
    Read,
    Write,
}
