namespace LanteZo.Core.Archives;

/// <summary>A resource provider that can test the archives it reads, reporting bytes checked as it goes.</summary>
public interface IArchiveTester
{
    /// <summary>Whether this tester reads the archive at path.</summary>
    bool CanTest(string path);

    /// <summary>Tests every member of the archive at path; a damaged archive reports its findings instead of throwing.</summary>
    ArchiveTestReport Test(string path, IProgress<long>? progress, CancellationToken ct);
}
