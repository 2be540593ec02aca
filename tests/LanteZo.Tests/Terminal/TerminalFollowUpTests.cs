using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Follow-up faults of the terminal's synchronize and Find.</summary>
public sealed partial class TerminalKeyTests
{
    /// <summary>A link only in the target is read as compared (its own length, its reviewed entry), so a mirror
    /// removes the link and leaves what it points to.</summary>
    [Fact]
    public void AMirrorRemovesALinkOnlyTheTargetHasButNotItsTarget()
    {
        File.Copy(Path.Join(Left, "notes.txt"), Path.Join(Right, "notes.txt"));
        File.SetLastWriteTimeUtc(Path.Join(Right, "notes.txt"), File.GetLastWriteTimeUtc(Path.Join(Left, "notes.txt")));
        var outside = Path.Join(_root, "outside.txt");
        File.WriteAllText(outside, "kept\n");
        File.CreateSymbolicLink(Path.Join(Right, "only-link"), outside);
        Assert.Contains("DELETE  only-link", PermanentMirrorReview());
        Press("Enter");
        Type("delete");
        Approve();
        Screen(_ => Directory.GetFileSystemEntries(Right).Length == 1);
        Assert.Equal([Path.Join(Right, "notes.txt")], Directory.GetFileSystemEntries(Right));
        Assert.Equal("kept\n", File.ReadAllText(outside));
    }

    /// <summary>A search within results keeps each result's folder under the root first searched.</summary>
    [Fact]
    public void ASearchWithinResultsKeepsTheResultsRelativeFolders()
    {
        Directory.CreateDirectory(Path.Join(Left, "d"));
        File.WriteAllText(Path.Join(Left, "d", "target.md"), "found words\n");
        var found = new ItemRef(Location.FileSystem(Path.Join(Left, "d")), "target.md", EntryKind.File) { RelativeFolder = "d" };
        var results = new ResultSet("within", "Find", "within");
        using var io = new DeviceIoScheduler();
        var query = new SearchQuery { WithinResults = [(found, Path.Join(Left, "d", "target.md"))] };
        new SearchSession(query, results, io).Run(CancellationToken.None);
        Assert.Equal("d", Assert.Single(results.Snapshot()).Item1.RelativeFolder);
    }

    /// <summary>Compares the panels with subfolders and opens the synchronize review as a permanent mirror; returns its screen.</summary>
    private string PermanentMirrorReview()
    {
        Text("=");
        Press("Down");
        Press("Down");
        Press("Down");
        Press("Space");
        Press("Enter");
        Screen(text => text.Contains("SYNCHRONIZE"));
        Thread.Sleep(300);
        Press("M");
        Press("P");
        return Screen(text => text.Contains("MIRROR PERMANENT"));
    }
}
