using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// ZIPs made with Info-ZIP's zip and p7zip-full's 7z from a staged docs folder, opened with Enter in the
/// left panel and copied out with F5.
/// </summary>
public sealed partial class TerminalKeyTests
{
    [Fact]
    public void F5OnAZipFolderExtractsItsMembersByteExact()
    {
        Pack("zip -r -q", "bundle.zip");
        Open("bundle.zip");
        Focus("docs/");
        Press("F5");
        Screen(text => text.Contains("EXTRACT") && text.Contains("Ready."));
        Approve();
        SameAsStaged();
    }

    [Fact]
    public void APasswordedZipAsksAgainAfterAWrongPasswordAndExtractsTheRealBytes()
    {
        // ZipCrypto, words.txt deflated and random.bin stored (-n .bin), and WinZip AES-256.
        Pack("zip -r -q -n .bin -P right", "crypto.zip");
        Pack("7z a -tzip -mem=AES256 -pright", "aes.zip");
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
            SameAsStaged();
            Directory.Delete(Path.Join(Right, "docs"), true);
            Press("Back");
            Screen(text => text.Contains(">  " + name));
        }
    }

    [Fact]
    public void EscapeAtTheZipPasswordPromptLeavesTheArchive()
    {
        Pack("zip -r -q -P right", "crypto.zip");
        Open("crypto.zip");
        Screen(text => text.Contains("UNLOCK ARCHIVE"));
        Press("Escape");
        var panels = Screen(text => text.Contains(">  crypto.zip"));
        Assert.Contains(">  crypto.zip", panels);
        Assert.DoesNotContain("Cannot list", panels);
    }

    private string Staging => Path.Join(_root, "staging");

    /// <summary>Packs the staged docs folder (random and compressible files, a subfolder) into the left panel.</summary>
    private void Pack(string command, string archive)
    {
        if (!Directory.Exists(Staging))
        {
            Directory.CreateDirectory(Path.Join(Staging, "docs", "deep"));
            var random = new byte[40_000];
            new Random(7).NextBytes(random);
            File.WriteAllBytes(Path.Join(Staging, "docs", "random.bin"), random);
            File.WriteAllText(Path.Join(Staging, "docs", "deep", "words.txt"), string.Concat(Enumerable.Repeat("packed words\n", 500)));
        }
        Tool("sh", "-c", $"cd '{Staging}' && {command} '{Path.Join(Left, archive)}' docs");
    }

    /// <summary>Refreshes the left panel and opens the named archive in it with Enter.</summary>
    private void Open(string archive)
    {
        Press("R", KeyMods.Ctrl);
        Focus(archive);
        Press("Enter");
    }

    /// <summary>Moves the cursor up or down to the named row of the left panel.</summary>
    private void Focus(string name)
    {
        var shown = Screen(text => text.Contains(name));
        for (var step = 0; step < 10 && !shown.Contains(">  " + name); step++)
        {
            var rows = shown.Split('\n').Select(line => line.Split('│')[0]).ToList();
            Press(rows.FindIndex(row => row.Contains(name)) < rows.FindIndex(row => row.StartsWith(">  ")) ? "Up" : "Down");
            Thread.Sleep(50);
            shown = Screen(_ => true);
        }
        Assert.True(shown.Contains(">  " + name), shown);
    }

    /// <summary>Waits for the extracted files and the jobs, then compares each file with its staged original.</summary>
    private void SameAsStaged()
    {
        string[] names = ["docs/random.bin", "docs/deep/words.txt"];
        Screen(_ => names.All(name => File.Exists(Path.Join(Right, name))));
        JobsTakenIn();
        foreach (var name in names)
            Assert.Equal(File.ReadAllBytes(Path.Join(Staging, name)), File.ReadAllBytes(Path.Join(Right, name)));
    }
}
