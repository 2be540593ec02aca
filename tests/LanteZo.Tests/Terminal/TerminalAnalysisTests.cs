using System.Text.RegularExpressions;
using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Disk usage (D) grouping and export, and the checksum page's kinds, driven through the keys as
/// TerminalKeyTests does.
/// </summary>
public sealed partial class TerminalKeyTests
{
    [Fact]
    public void PGroupsTheFolderByExtensionWithCountsAndTimes()
    {
        MakeUsageFiles();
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
        MakeUsageFiles();
        Press("D");
        Screen(text => text.Contains("DISK USAGE") && text.Contains("pic.jpg"));
        foreach (var (name, row) in new[] { ("usage.md", "| pic\\.jpg |"), ("usage.html", "<td>pic.jpg</td>"), ("usage.csv", "\"pic.jpg\"") })
        {
            Press("E");
            Screen(text => text.Contains("Output >"));
            Press("U", KeyMods.Ctrl);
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
        Focus("notes.txt");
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

    /// <summary>Two files of other kinds and sizes beside notes.txt and a subfolder of two more, listed in the left panel.</summary>
    private void MakeUsageFiles()
    {
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        File.WriteAllBytes(Path.Join(Left, "a.txt"), new byte[1000]);
        File.WriteAllBytes(Path.Join(Left, "pic.jpg"), new byte[20000]);
        File.WriteAllBytes(Path.Join(Left, "sub", "c.txt"), new byte[5000]);
        File.WriteAllBytes(Path.Join(Left, "sub", "d.log"), new byte[7000]);
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("pic.jpg"));
    }
}
