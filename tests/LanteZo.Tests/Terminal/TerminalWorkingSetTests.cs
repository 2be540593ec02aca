using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Working sets as a user makes and uses them: the new set's name prompt, and a batch of server
/// references copied out of a set (against the SFTP test server of .ci/servers.sh).</summary>
public sealed class TerminalWorkingSetTests : TerminalSessionFixture
{
    public TerminalWorkingSetTests() : base("lantezo-sets-") { }

    /// <summary>Marks the active panel's rows that match <paramref name="mask"/> (+), two of them.</summary>
    private void MarkAll(string mask)
    {
        Type("+");
        Type(mask);
        Press("Enter");
        Screen(text => text.Contains("Left 2 marked"));
    }

    /// <summary>The new set's suggested name is replaced by what is typed, not added to ("Working setmine").</summary>
    [Fact]
    public void TypingANewSetNameReplacesTheSuggestedOne()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "a\n");
        Begin("a.txt");
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("F7");
        Screen(text => text.Contains("New set > Working set"));
        Type("mine");
        Press("Enter");
        var created = Screen(text => text.Contains("Created the set"));
        Assert.Contains("mine", created.Split('\n')[2]);
        Assert.DoesNotContain("Working set", created.Split('\n')[2]);
    }

    /// <summary>F5 on the W page copies one local reference to TARGET: it was refused as "local-only", the words
    /// for a place no path check had passed.</summary>
    [Fact]
    public void F5CopiesOneLocalReferenceOfAWorkingSet()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "a\n");
        Begin("a.txt");
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("F7");
        Press("Enter");
        Screen(text => text.Contains("Created the set"));
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        JobsTakenIn();
        Assert.Equal("a\n", File.ReadAllText(Path.Join(Right, "a.txt")));
    }

    /// <summary>References added from the other panel (Alt+W, Enter on the set) and removed on the W page (F8) show in
    /// the panel that lists the set: the set's panel was not read again.</summary>
    [Fact]
    public void ReferencesAddedOrRemovedElsewhereShowInTheSetsPanel()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "a\n");
        File.WriteAllText(Path.Join(Right, "c.txt"), "c\n");
        Begin("a.txt");
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("F7");
        Press("Enter");
        Press("P");
        Screen(text => text.Contains("Working set opened"));
        Press("Tab");
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("Enter");
        Press("Escape");
        Press("Escape");
        int setPanelRows(string text) => text.Split('\n').Count(line => line.Contains('│') && line.Split('│')[0].Contains(".txt"));
        Assert.Equal(2, setPanelRows(Screen(text => setPanelRows(text) == 2)));
        Press("W");
        Press("Enter");
        Press("F8");
        Press("Escape");
        Press("Escape");
        Assert.Equal(1, setPanelRows(Screen(text => setPanelRows(text) == 1)));
    }

    /// <summary>F5 on two marked server references of a working set reviews and copies both, not only the first.</summary>
    [Fact]
    public void F5CopiesEveryMarkedServerReferenceOfAWorkingSet()
    {
        var name = "sets-" + Guid.NewGuid().ToString("N")[..8];
        var files = Path.Join(Env("LANTEZO_TEST_HOME"), "files");
        File.WriteAllText(Path.Join(files, name + "-1.txt"), "one\n");
        File.WriteAllText(Path.Join(files, name + "-2.txt"), "two\n");
        File.WriteAllText(Path.Join(Left, "a.txt"), "a\n");
        try
        {
            Begin("a.txt");
            ConnectToTestServer();
            Screen(text => text.Contains(name + "-2.txt"));
            MarkAll(name + "-*");
            Press("W", KeyMods.Alt);
            Press("F7");
            Screen(text => text.Contains("New set >"));
            Press("Enter");
            Press("P");
            Screen(text => text.Contains("Working set opened") && text.Contains("2 items"));
            MarkAll("*");
            Press("F5");
            Assert.Contains("2 roots", Screen(text => text.Contains("Enter/F8 Start")));
            Approve();
            JobsTakenIn();
            Assert.Equal(("one\n", "two\n"), (File.ReadAllText(Path.Join(Right, name + "-1.txt")), File.ReadAllText(Path.Join(Right, name + "-2.txt"))));
        }
        finally
        {
            foreach (var file in Directory.EnumerateFiles(files, name + "-*")) File.Delete(file);
        }
    }
    /// <summary>F5 on the W page copies one server reference: the review refused it as "changed or read-only", for
    /// the set was looked up where only P had listed it.</summary>
    [Fact]
    public void F5CopiesOneServerReferenceOfAWorkingSet()
    {
        var name = "sets-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        var file = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        File.WriteAllText(file, "one\n");
        File.WriteAllText(Path.Join(Left, "a.txt"), "a\n");
        try
        {
            Begin("a.txt");
            ConnectToTestServer();
            Screen(text => text.Contains(name));
            Type("+");
            Type(name);
            Press("Enter");
            Press("W", KeyMods.Alt);
            Press("F7");
            Press("Enter");
            Screen(text => text.Contains("Created the set"));
            Press("Escape");
            Press("Escape");
            Press("U");
            Press("W");
            Press("Enter");
            Press("F5");
            Screen(text => text.Contains("Enter/F8 Start"));
            Approve();
            JobsTakenIn();
            Assert.Equal("one\n", File.ReadAllText(Path.Join(Right, name)));
        }
        finally { File.Delete(file); }
    }
}
