using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Follow-up faults of the terminal's synchronize.</summary>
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
