using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// ZIPs made with Info-ZIP's zip and p7zip-full's 7z in the left panel, opened with Enter and copied out
/// with F5 through <c>OnKey</c>, as TerminalKeyTests drives its keys.
/// </summary>
public sealed class TerminalZipTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-zips-").FullName;
    private readonly Queue<Action> _posted = new();
    private readonly PrototypePaths _paths;
    private readonly LocalTerminalSession _session;

    public TerminalZipTests()
    {
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
        Directory.CreateDirectory(Path.Join(Staging, "docs", "deep"));
        var random = new byte[40_000];
        new Random(7).NextBytes(random);
        File.WriteAllBytes(Path.Join(Staging, "docs", "random.bin"), random);
        File.WriteAllText(Path.Join(Staging, "docs", "deep", "words.txt"), string.Concat(Enumerable.Repeat("packed words\n", 500)));
        _paths = new PrototypePaths(Path.Join(_root, "fixture"), Left, Right);
        _session = new LocalTerminalSession(_paths, new OwnerDispatcher(_posted.Enqueue), null, null);
        _paths.CompleteStartup();
    }

    private string Left => Path.Join(_root, "A");
    private string Right => Path.Join(_root, "B");
    private string Staging => Path.Join(_root, "staging");

    public void Dispose()
    {
        _session.Dispose();
        _paths.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void F5OnAZipFolderExtractsItsMembersByteExact()
    {
        Tool("zip", "-r", "-q", Path.Join(Left, "bundle.zip"), "docs");
        Open("bundle.zip");
        Focus("docs/");
        Press("F5");
        Screen(text => text.Contains("EXTRACT") && text.Contains("Ready."));
        Approve();
        SameAsStaged("docs/random.bin", "docs/deep/words.txt");
    }

    [Fact]
    public void APasswordedZipAsksAgainAfterAWrongPasswordAndExtractsTheRealBytes()
    {
        // ZipCrypto, words.txt deflated and random.bin stored (zip stores what does not shrink), and WinZip AES-256.
        Tool("zip", "-r", "-q", "-P", "right", Path.Join(Left, "crypto.zip"), "docs");
        Tool("7z", "a", "-tzip", "-mem=AES256", "-pright", Path.Join(Left, "aes.zip"), "docs");
        foreach (var name in new[] { "crypto.zip", "aes.zip" })
        {
            Open(name);
            Screen(text => text.Contains("UNLOCK ARCHIVE"));
            Type("wrong");
            Press("Enter");
            Assert.Contains("did not open", Screen(text => text.Contains("did not open")));
            Type("right");
            Press("Enter");
            Focus("docs/");
            Press("F5");
            Screen(text => text.Contains("EXTRACT") && text.Contains("Ready."));
            Approve();
            SameAsStaged("docs/random.bin", "docs/deep/words.txt");
            Directory.Delete(Path.Join(Right, "docs"), true);
            Press("Back");
            Screen(text => text.Contains(">  " + name));
        }
    }

    [Fact]
    public void EscapeAtTheZipPasswordPromptLeavesTheArchive()
    {
        Tool("zip", "-r", "-q", "-P", "right", Path.Join(Left, "crypto.zip"), "docs");
        Open("crypto.zip");
        Screen(text => text.Contains("UNLOCK ARCHIVE"));
        Press("Escape");
        var panels = Screen(text => text.Contains(">  crypto.zip"));
        Assert.Contains(">  crypto.zip", panels);
        Assert.DoesNotContain("Cannot list", panels);
    }

    /// <summary>Refreshes the left panel and opens the named archive in it with Enter.</summary>
    private void Open(string archive)
    {
        Press("R", KeyMods.Ctrl);
        Focus(archive);
        Press("Enter");
    }

    private void Focus(string name)
    {
        Screen(text => text.Contains(name));
        for (var row = 0; row < 5 && !Screen(_ => true).Contains(">  " + name); row++) Press("Down");
        Assert.Contains(">  " + name, Screen(_ => true));
    }

    /// <summary>Waits for the jobs to finish, then compares each extracted file with its staged original.</summary>
    private void SameAsStaged(params string[] names)
    {
        Screen(_ => names.All(name => File.Exists(Path.Join(Right, name))) && _session.Jobs.All(job => job.State.IsFinished()));
        foreach (var name in names)
            Assert.Equal(File.ReadAllBytes(Path.Join(Staging, name)), File.ReadAllBytes(Path.Join(Right, name)));
    }

    private void Approve()
    {
        Thread.Sleep(300);
        Press("Enter");
        if (Screen(_ => true) is var asked && (asked.Contains("Y then confirms") || asked.Contains("? Y "))) Press("Y");
    }

    private void Tool(string name, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Staging };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{name} failed: {error}{output.Result}");
    }

    private void Type(string word)
    {
        foreach (var letter in word) _session.OnKey(new KeyChord(char.ToUpperInvariant(letter).ToString()), letter.ToString());
    }

    private void Press(string key, KeyMods mods = KeyMods.None) => _session.OnKey(new KeyChord(key, mods), "");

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
