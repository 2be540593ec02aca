using System.IO.Compression;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Find inside archives and the vi letters on the panels, as a new user met them.</summary>
public sealed class TerminalFindArchivesViTests : TerminalSessionFixture
{
    public TerminalFindArchivesViTests() : base("lantezo-find-vi-")
    {
        var box = Path.Join(Left, "box");
        Directory.CreateDirectory(Path.Join(box, "staging"));
        File.WriteAllText(Path.Join(box, "staging", "mtar.txt"), "tar member\n");
        System.Formats.Tar.TarFile.CreateFromDirectory(Path.Join(box, "staging"), Path.Join(box, "pack.tar"), false);
        Directory.Delete(Path.Join(box, "staging"), true);
        using (var zip = ZipFile.Open(Path.Join(box, "pack.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("docs/member.txt").Open())) writer.Write("zip member\n");
        Directory.CreateDirectory(Path.Join(_root, "fixture", "settings"));
        File.WriteAllText(Path.Join(_root, "fixture", "settings", TerminalKeyOverrides.FileName), "{ \"navigation\": \"vi\" }");
        (_paths, _session) = Start("fixture");
        Screen(text => text.Contains("box/"));
    }

    /// <summary>With Inside archives ticked, Find lists the members of a ZIP and a TAR under the folder; started
    /// inside the ZIP it lists the ZIP's members; and Back from a folder opened through its results panel returns there.</summary>
    [Fact]
    public void FindListsArchiveMembersAndBackReturnsToItsResultsPanel()
    {
        Type("f");
        Press("U", LanteZo.Core.Commands.KeyMods.Control);
        Type("m*.txt");
        Press("Up");
        Text(" ");
        Press("Enter");
        var found = Screen(text => text.Contains("P Panel") && text.Contains("member.txt") && text.Contains("mtar.txt"));
        Assert.Contains("box/pack.zip/docs/member.txt", found);
        Assert.Contains("box/pack.tar/mtar.txt", found);
        Type("p");
        Assert.Contains("box/pack.zip/docs/member.txt", Screen(text => text.Contains("Find results opened") && text.Contains("mtar.txt")));
        Press("Enter");
        Screen(text => text.Contains("Found \"") && text.Contains("docs/member.txt"));
        Text("[");
        Assert.Contains("Back to Find: m*.txt", Screen(text => text.Contains("Back to") && text.Contains("mtar.txt")));

        Text("[");
        Screen(text => text.Contains("box/"));
        Type("jl");
        Screen(text => text.Contains("pack.zip"));
        Type("jjl");
        Screen(text => text.Contains("docs/"));
        Type("f");
        Press("U", LanteZo.Core.Commands.KeyMods.Control);
        Type("*");
        Press("Enter");
        var inZip = Screen(text => text.Contains("P Panel") && text.Contains("member.txt"));
        Assert.Contains("docs/member.txt", inZip);
        Assert.DoesNotContain("!zip:", inZip);
    }

    /// <summary>An archive Find could not read is named as not searched, not covered by "Every folder ... was read".</summary>
    [Fact]
    public void FindNamesAnArchiveItCouldNotRead()
    {
        File.WriteAllText(Path.Join(Left, "box", "broken.zip"), "PK\u0003\u0004garbage");
        Type("f");
        Press("U", LanteZo.Core.Commands.KeyMods.Control);
        Type("m*.txt");
        Press("Up");
        Text(" ");
        Press("Enter");
        var done = Screen(text => text.Contains("Done") && text.Contains("mtar.txt"));
        Assert.Contains("1 not searched", done);
        Assert.DoesNotContain("Every folder", done);
    }

    /// <summary>With the vi setting on, l opens the focused folder (its Checking line gone) and h goes back up, on the panels.</summary>
    [Fact]
    public void ViLOpensAFolderAndHGoesUp()
    {
        Type("jl");
        Assert.DoesNotContain("Checking", Screen(text => text.Contains("pack.tar")));
        Type("h");
        var up = Screen(text => text.Contains("box/") && !text.Contains("pack.tar"));
        Assert.Contains("box/", up);
        Assert.DoesNotContain("hash", up);
    }
}
