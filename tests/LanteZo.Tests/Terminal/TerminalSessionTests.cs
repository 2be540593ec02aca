using LanteZo.Core.Commands;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Drives a session as the private test host builds it: over <see cref="PrototypePaths"/> on two
/// temp folders, keys through <c>OnKey</c>, reading the composed frame.
/// </summary>
public sealed class TerminalSessionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-tui-").FullName;
    private readonly Queue<Action> _posted = new();
    private readonly PrototypePaths _paths;
    private readonly LocalTerminalSession _session;
    private bool _stopped;

    public TerminalSessionTests()
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        File.WriteAllText(Path.Join(Left, "notes.txt"), "hello from the left panel\n");
        _paths = new PrototypePaths(Path.Join(_root, "fixture"), Left, Right);
        _session = new LocalTerminalSession(_paths, new OwnerDispatcher(_posted.Enqueue), null, null);
        _session.StopRequested += () => _stopped = true;
        _paths.CompleteStartup();
        Screen(text => text.Contains("notes.txt"));
    }

    private string Left => Path.Join(_root, "A");
    private string Right => Path.Join(_root, "B");

    public void Dispose()
    {
        _session.Dispose();
        _paths.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void PanelsListTheTwoFolders()
    {
        var screen = Screen(_ => true);
        Assert.Contains(Left, screen);
        Assert.Contains(Right, screen);
        Assert.Contains("notes.txt", screen);
    }

    [Fact]
    public void F1OpensTheKeyAtlasEscapeClosesItAndF10Quits()
    {
        Press("F1");
        Assert.Contains("KEY ATLAS", Screen(_ => true));
        Press("Escape");
        Assert.Contains("notes.txt", Screen(_ => true));
        Assert.False(_stopped);
        Press("F10");
        Assert.True(_stopped);
    }

    [Fact]
    public void F5CopiesTheMarkedFileToTheOtherPanelThroughTheReview()
    {
        Press("Down");
        Press("Insert");
        Press("F5");
        Assert.Contains("> " + Right, Screen(text => text.Contains("To ")));
        Press("Enter");
        var panels = Screen(text => text.Split("notes.txt").Length == 3);
        Assert.Equal(3, panels.Split("notes.txt").Length);
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
    }

    [Fact]
    public void F7MakesTheTypedFolder()
    {
        Press("F7");
        foreach (var letter in "made") _session.OnKey(new KeyChord(char.ToUpperInvariant(letter).ToString()), letter.ToString());
        var form = Screen(text => text.Contains("Ready."));
        Press("Enter");
        Assert.Contains("made/", Screen(text => text.Contains("made/")));
        Assert.True(Directory.Exists(Path.Join(Left, "made")));
    }

    [Fact]
    public void F3ShowsTheFocusedFilesText()
    {
        Press("Down");
        Press("F3");
        Assert.Contains("hello from the left panel", Screen(text => text.Contains("hello")));
    }

    private void Press(string key) => _session.OnKey(new KeyChord(key), "");

    /// <summary>Runs the posted work until the frame satisfies <paramref name="until"/> (or 10 s pass)
    /// and returns the last frame as text.</summary>
    private string Screen(Func<string, bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            while (_posted.TryDequeue(out var work)) work();
            var text = _session.Render(120, 40).AsMonospaceText();
            if (until(text) || DateTime.UtcNow > deadline) return text;
            Thread.Sleep(20);
        }
    }
}
