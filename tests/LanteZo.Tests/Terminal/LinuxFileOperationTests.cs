using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// The terminal's jobs on Linux as its start builds them (the Linux file operations): replace, Trash and
/// tree delete, the Ask answer of an extraction, and the cleanup of a copy that was killed. The Trash test
/// sets XDG_DATA_HOME, so these run in the collection that runs alone.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public sealed class LinuxFileOperationTests : TerminalSessionFixture
{
    public LinuxFileOperationTests() : base("lantezo-linux-")
    {
        File.WriteAllText(Path.Join(Left, "notes.txt"), "new words\n");
        File.WriteAllText(Path.Join(Right, "notes.txt"), "old words\n");
        (_paths, _session) = Start("fixture");
        Screen(text => text.Split("notes.txt").Length == 3);
    }

    [Fact]
    public void F5ReplacesAnExistingFileF8TrashesAndShiftF8DeletesAFolderTree()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Join(_root, "data"));
            Press("Down");
            Press("F5");
            Screen(text => text.Contains("Enter/F8 Start"));
            Press("Enter");
            AnswerTheQuestion("R");
            Screen(_ =>
            {
                try { return File.ReadAllText(Path.Join(Right, "notes.txt")) == "new words\n"; }
                catch (FileNotFoundException) { return false; }
            });
            Assert.Equal("new words\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
            JobsTakenIn();

            Press("F8");
            Assert.Contains("Nothing is deleted.", Screen(text => text.Contains("Nothing is deleted.")));
            Approve();
            Screen(_ => !File.Exists(Path.Join(Left, "notes.txt")));
            Assert.False(File.Exists(Path.Join(Left, "notes.txt")));
            Assert.Equal("new words\n", File.ReadAllText(Path.Join(_root, "data", "Trash", "files", "notes.txt")));
            JobsTakenIn();

            Directory.CreateDirectory(Path.Join(Left, "tree", "inner"));
            File.WriteAllText(Path.Join(Left, "tree", "inner", "leaf.txt"), "leaf\n");
            Press("R", KeyMods.Ctrl);
            Screen(text => text.Contains("tree/"));
            Press("Down");
            Press("F8", KeyMods.Shift);
            Screen(text => text.Contains("Waiting for the typed confirmation."));
            Type("delete");
            Press("Enter");
            Screen(_ => !Directory.Exists(Path.Join(Left, "tree")));
            Assert.False(Directory.Exists(Path.Join(Left, "tree")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    [Fact]
    public void AnExtractionWithExistingNamesAskAsksAndReplacesOnTheAnswer()
    {
        using (var archive = System.IO.Compression.ZipFile.Open(Path.Join(Left, "bundle.zip"), System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("notes.txt").Open())) writer.Write("packed words\n");
            archive.CreateEntry("zz-marker.txt");
        }
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("bundle.zip"));
        Press("Down");
        Press("Enter");
        Screen(text => text.Contains("zz-marker.txt"));
        Press("Down");
        Press("F5");
        Assert.Contains("Existing names: ASK", Screen(text => text.Contains("EXTRACT") && text.Contains("Ready.")));
        Press("F2");
        Assert.Contains("Existing names: SKIP", Screen(_ => true));
        Press("F2");
        Assert.Contains("Existing names: ASK", Screen(_ => true));
        Approve();
        AnswerTheQuestion("R");
        JobsTakenIn();
        Assert.Equal("packed words\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
        Assert.Equal(JobState.Succeeded, _session.Jobs.Last().State);
    }

    [Fact]
    public void ACopyKilledMidwayLeavesItsPartialFileForCleanupAndACancelledOneLeavesNothing()
    {
        var bytes = new byte[4 << 20];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Join(Left, "big.bin"), bytes);
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("big.bin"));
        Press("Down");
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("F7");
        Assert.Contains("Rate", Screen(text => text.Contains("Enter/F8 Start")));
        Press("Enter");
        // At 1 MiB/s the copy is still running after its first MiB: what a kill now leaves is the journal
        // as it stands and the partial file it names, which a hard link keeps through the cancel below.
        Screen(_ => Directory.GetFiles(_paths.Journals, "job-*.fcj") is [var open] && File.ReadAllText(open).Contains("copy-artifact"));
        var journal = Directory.GetFiles(_paths.Journals, "job-*.fcj").Single();
        var staging = Directory.GetFiles(Right, ".lantezo-*.tmp").Single();
        var written = File.ReadAllBytes(journal);
        var kept = Path.Join(_root, "kept");
        TerminalKeyTests.Tool("ln", staging, kept);
        Assert.True(new FileInfo(staging).Length < bytes.Length);

        // C in Operations cancels the copy: its private file goes, and nothing is left as interrupted.
        Press("F12");
        Screen(text => text.Contains("Operations"));
        Press("C");
        JobsTakenIn();
        Assert.Equal(JobState.Cancelled, _session.Jobs.Last().State);
        Assert.Equal(["notes.txt"], Directory.GetFileSystemEntries(Right).Select(Path.GetFileName));
        Press("I");
        Assert.Contains("No interrupted jobs found.", Screen(text => text.Contains("No interrupted jobs found.")));

        _session.Dispose();
        _paths.Dispose();
        File.Move(kept, staging);
        (_paths, _session) = Start("restarted");
        File.WriteAllBytes(Path.Join(_paths.Journals, Path.GetFileName(journal)), written);
        Screen(text => text.Contains("big.bin"));
        Press("F12");
        Press("I");
        Assert.Contains(Path.GetFileName(staging), Screen(text => text.Contains(Path.GetFileName(staging))));
        Press("C");
        Assert.Contains("Delete incomplete copy artifact?", Screen(text => text.Contains("Delete incomplete copy artifact?")));
        Type("delete");
        Press("Enter");
        // The cleanup sets the file aside before it removes it: its outcome on the screen tells it is done.
        Screen(text => text.Contains("was removed."));
        Assert.False(File.Exists(staging));
        Assert.Equal(["notes.txt"], Directory.GetFileSystemEntries(Right).Select(Path.GetFileName));
        // Cleaned up, the killed job leaves the interrupted list and ends in its journal.
        Assert.Contains("No interrupted jobs found.", Screen(text => text.Contains("No interrupted jobs found.")));
        Assert.Empty(JournalRecovery.Scan(_paths.Journals));
    }

    /// <summary>F12 opens Operations on the job that waits for a decision, Enter opens its question and
    /// the key answers it; Esc then leaves Operations.</summary>
    private void AnswerTheQuestion(string key)
    {
        Screen(_ => _session.Jobs.Any(job => job.Decision is { Task.IsCompleted: false }));
        Press("F12");
        Screen(text => text.Contains("Operations"));
        Press("Enter");
        Screen(text => text.Contains("C Cancel job"));
        Press(key);
        Screen(text => !text.Contains("C Cancel job"));
        Press("Escape");
    }
}
