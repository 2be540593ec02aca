using System.Text.RegularExpressions;
using LanteZo.Core.Commands;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Disk usage (D) grouping and export, and the checksum page's kinds, through <c>OnKey</c> on a session over
/// two temp folders, as <see cref="TerminalSessionTests"/> drives it.
/// </summary>
public sealed class TerminalAnalysisTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-usage-").FullName;
    private readonly Queue<Action> _posted = new();
    private readonly PrototypePaths _paths;
    private readonly LocalTerminalSession _session;

    public TerminalAnalysisTests()
    {
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        Directory.CreateDirectory(Right);
        File.WriteAllText(Path.Join(Left, "notes.txt"), "hello from the left panel\n");
        File.WriteAllBytes(Path.Join(Left, "a.txt"), new byte[1000]);
        File.WriteAllBytes(Path.Join(Left, "pic.jpg"), new byte[20000]);
        File.WriteAllBytes(Path.Join(Left, "sub", "c.txt"), new byte[5000]);
        File.WriteAllBytes(Path.Join(Left, "sub", "d.log"), new byte[7000]);
        _paths = new PrototypePaths(Path.Join(_root, "fixture"), Left, Right);
        _session = new LocalTerminalSession(_paths, new OwnerDispatcher(_posted.Enqueue), null, null);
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
    public void PGroupsTheFolderByExtensionWithCountsAndTimes()
    {
        Press("D");
        Screen(text => text.Contains("DISK USAGE") && text.Contains("pic.jpg"));
        Press("P");
        // From 100 columns a row shows its file count and its newest time before the name.
        var grouped = Screen(text => text.Contains(".log"));
        Assert.Matches(new Regex(@" 3 \d{4}-\d\d-\d\d \d\d:\d\d \.txt"), grouped);
        Assert.Matches(new Regex(@" 1 \d{4}-\d\d-\d\d \d\d:\d\d \.jpg"), grouped);
        Assert.DoesNotContain("sub/", grouped);
    }

    [Fact]
    public void EExportsTheShownFoldersChildrenAsMarkdownHtmlAndCsv()
    {
        Press("D");
        Screen(text => text.Contains("DISK USAGE") && text.Contains("pic.jpg"));
        foreach (var (name, row) in new[] { ("usage.md", "| pic\\.jpg |"), ("usage.html", "<td>pic.jpg</td>"), ("usage.csv", "\"pic.jpg\"") })
        {
            Press("E");
            Screen(text => text.Contains("Output >"));
            _session.OnKey(new KeyChord("U", KeyMods.Ctrl), "");
            Type(Path.Join(Right, name));
            Press("Enter");
            Screen(text => text.Contains("Enter Export"));
            // A new review takes no Enter in its first quarter second (keys already in flight).
            Thread.Sleep(300);
            Press("Enter");
            Screen(text => text.Contains("Write the report?"));
            Press("Y");
            // The page returns to the table by itself and says what it wrote.
            Assert.Contains("Wrote", Screen(text => text.Contains("Wrote") && File.Exists(Path.Join(Right, name))));
            var report = File.ReadAllText(Path.Join(Right, name));
            Assert.Contains(row, report);
            Assert.Contains("sub", report);
            Assert.Contains("notes", report);
            // The title (and the CSV's export_scope column) names the shown folder's scope.
            Assert.Contains("Captured folder", report);
            Assert.DoesNotContain("Entire unfiltered result", report);
        }
    }

    [Fact]
    public void TabHashesTheFileWithEveryKind()
    {
        Press("Down");
        Press("Down");
        Press("Down");
        Screen(text => text.Contains(">  notes.txt"));
        Press("H");
        Screen(text => text.Contains("SHA-256"));
        Press("Tab");
        var screen = Screen(text => text.Contains("Done") && text.Contains("SHA-512 "), 200);
        foreach (var digest in new[]
        {
            "8215094f", "c7a5a131", "cfae3dc92a8c5dc8", "a6042bb81207afb47a78d83b66cb1320",
            "f0d76aac7f4e05618c845f27151540d20ce84ece", "1521f33970432838ad441da78ef90156a5ad0b4e03950cc2c0044d0fbaef7995",
            "ef628db2c88c99410ae3f52ed15058ab01ee850bf5499e45e7bbc99423408fcd13538cc31e945986343b35dbd6d571b7",
            "f02a9e64f905adebddc5f1ef9dcbfeba574cab68da93b5adae33db446f0124137de463ae0ec8651d168ab4eea48f1dcd3a2cbdbf06889324aa8185a3a041d234",
        })
            Assert.Contains(digest, screen);
    }

    private void Type(string word)
    {
        foreach (var letter in word) _session.OnKey(new KeyChord(char.ToUpperInvariant(letter).ToString()), letter.ToString());
    }

    private void Press(string key) => _session.OnKey(new KeyChord(key), "");

    /// <summary>Runs the posted work until the frame satisfies <paramref name="until"/> (or 10 s pass)
    /// and returns the last frame as text.</summary>
    private string Screen(Func<string, bool> until, int width = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            while (_posted.TryDequeue(out var work)) work();
            var text = _session.Render(width, 40).AsMonospaceText();
            if (until(text) || DateTime.UtcNow > deadline) return text;
            Thread.Sleep(20);
        }
    }
}
