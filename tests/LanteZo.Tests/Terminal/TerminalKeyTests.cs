/*
 * Drives the two-panel terminal one key at a time through the shared session fixture. Each test
 * presses keys, waits on the rendered screen text for a given state, and then checks the temp
 * folders on disk. The constructor seeds the left folder with notes.txt and waits until the first
 * screen lists it, so every test starts with that one file in the left panel. Changes to files go
 * through a review screen and Approve, and JobsTakenIn is called where a finished job must be
 * taken in before the next key. Disk-image and archive inputs are built with the mkfs.fat and
 * mtools command-line tools or the .NET zip and tar libraries.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Drives the keys of the F1 atlas that TerminalSessionTests does not, through <c>OnKey</c> on a session
/// over two temp folders, and checks what they did to the files.
/// </summary>
public sealed partial class TerminalKeyTests : TerminalSessionFixture
{
    public TerminalKeyTests() : base("lantezo-keys-")
    {
        // notes.txt is written before Start, so the session's first listing already holds it. The
        // Screen wait keeps every test from pressing a key before the panel has drawn that file.
        File.WriteAllText(Path.Join(Left, "notes.txt"), "hello from the left panel\n");
        (_paths, _session) = Start("fixture");
        Screen(text => text.Contains("notes.txt"));
    }

    [Fact]
    public void QuoteOpensTheHotlistWhereAAddsAndADigitGoes()
    {
        // sub is made after the session started, so the test waits for the listing to show sub/
        // first. One Down then lands on sub/, which lists ahead of notes.txt.
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        File.WriteAllText(Path.Join(Left, "sub", "inner.txt"), "inner\n");
        Screen(text => text.Contains("sub/"));
        Press("Down");
        Press("Enter");
        Screen(text => text.Contains("inner.txt"));
        // The quote is sent as text rather than as a named key. A then adds the folder being
        // shown, sub, to the hotlist.
        Text("'");
        Assert.Contains("HOTLIST", Screen(text => text.Contains("HOTLIST")));
        Press("A");
        Assert.Contains("Added", Screen(text => text.Contains("Added")));
        Press("Escape");
        // Back returns to the left root, seen by notes.txt, so the jump that follows starts away
        // from sub.
        Press("Back");
        Screen(text => text.Contains("notes.txt"));
        Text("'");
        // D1 is the 1 key and picks the only hotlist entry. The wait needs inner.txt with the
        // HOTLIST title gone, so the list has closed and the panel is inside sub.
        Press("D1");
        Assert.Contains("inner.txt", Screen(text => text.Contains("inner.txt") && !text.Contains("HOTLIST")));
    }

    [Fact]
    public void KeyCaptureNamesWhatAKeyWouldRunAndRunsNothing()
    {
        // F1 opens the atlas and K puts it into key capture, where the next key is named rather
        // than run.
        Press("F1");
        Press("K");
        Assert.Contains("KEY CAPTURE", Screen(text => text.Contains("KEY CAPTURE")));
        // F7 is reported as the panel's file.mkdir command.
        Press("F7");
        Assert.Contains("panel: file.mkdir", Screen(text => text.Contains("file.mkdir")));
        Press("Escape");
        // After two Escapes the screen shows the atlas again, not the panel.
        Press("Escape");
        Assert.Contains("KEY ATLAS", Screen(text => text.Contains("KEY ATLAS")));
        // The left folder still holds notes.txt alone, so the captured F7 made no folder.
        Assert.Single(Directory.GetFileSystemEntries(Left));
    }

    [Fact]
    public void TheAtlasThemePickerPreviewsAndEscapePutsTheThemeBack()
    {
        // The theme lives on the static TerminalLookHost.Inputs, which every session in the test
        // process shares, so this test must end with the theme as it found it.
        var before = TerminalLookHost.Inputs.Theme;
        Press("F1");
        Press("T");
        Assert.Contains("THEME", Screen(text => text.Contains("THEME")));
        // Down in the picker moves to another theme and previews it at once, which shows as a
        // different Id on the live value.
        Press("Down");
        Assert.NotEqual(before.Id, TerminalLookHost.Inputs.Theme.Id);
        // Escape must put back the very theme read before, compared by equality, and return to the
        // atlas rather than close it.
        Press("Escape");
        Assert.Equal(before, TerminalLookHost.Inputs.Theme);
        Assert.Contains("KEY ATLAS", Screen(text => text.Contains("KEY ATLAS")));
    }

    [Fact]
    public void CtrlZUndoesARenameAndF12ListsTheUndo()
    {
        // One Down moves the cursor onto notes.txt, and F2 opens the rename form.
        Press("Down");
        Press("F2");
        Screen(text => text.Contains("Rename"));
        // Ctrl+U comes before the typed name, so the field ends up holding kept.txt alone. The
        // wait for the start hint means the review is ready for Enter.
        Press("U", KeyMods.Ctrl);
        Type("kept.txt");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("Enter");
        // The rename is seen on screen first. JobsTakenIn then makes sure the finished rename has
        // been taken in before Ctrl+Z asks for its undo.
        Screen(text => text.Contains("kept.txt") && !text.Contains("notes.txt"));
        JobsTakenIn();
        Press("Z", KeyMods.Ctrl);
        Assert.Contains("UNDO", Screen(text => text.Contains("UNDO")));
        // Enter on the UNDO screen runs it, and both the panel and the disk show notes.txt back
        // and kept.txt gone.
        Press("Enter");
        Screen(text => text.Contains("notes.txt") && !text.Contains("kept.txt"));
        Assert.True(File.Exists(Path.Join(Left, "notes.txt")));
        Assert.False(File.Exists(Path.Join(Left, "kept.txt")));
        // F12 lists the operations, and the undo itself appears there as an entry of its own.
        Press("F12");
        Assert.Contains("Undo", Screen(text => text.Contains("Operations") && text.Contains("Undo")));
    }

    [Fact]
    public void CtrlXThenBInTheOtherPanelMovesTheFileAndEmptiesTheBuffer()
    {
        // Ctrl+X on the focused notes.txt fills the cut buffer. Tab moves to the right panel, and
        // B pastes there, which opens a move review.
        Press("Down");
        Press("X", KeyMods.Ctrl);
        Press("Tab");
        Press("B");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        // The wait is on the disk, not the screen: the file must reach Right and leave Left, with
        // its bytes unchanged.
        Screen(text => File.Exists(Path.Join(Right, "notes.txt")) && !File.Exists(Path.Join(Left, "notes.txt")));
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
        Assert.False(File.Exists(Path.Join(Left, "notes.txt")));
        // The buffer empties once the finished move has been taken in, as the user sees it finish.
        JobsTakenIn();
        // The same B that pasted before now only reports the empty buffer and opens no review.
        Press("B");
        Assert.Contains("clipboard is empty", Screen(text => text.Contains("clipboard is empty")));
    }

    [Fact]
    public void AltWCollectsIntoANewWorkingSetThatPOpensInThePanel()
    {
        // Alt+W on notes.txt starts collecting it. F7 in that dialog makes a new working set, and
        // Enter confirms it with one reference added.
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("F7");
        Screen(text => text.Contains("Working set"));
        Press("Enter");
        Assert.Contains("added 1 reference", Screen(text => text.Contains("added 1 reference")));
        // P opens the set in the panel, whose rows then list notes.txt.
        Press("P");
        Assert.Contains("notes.txt", Screen(text => text.Contains("Working set opened") && text.Contains("notes.txt")));
        // The set is kept in the working-sets file.
        Screen(_ => File.Exists(_paths.WorkingSetsFile!) && File.ReadAllText(_paths.WorkingSetsFile!).Contains("notes.txt"));
        // The wait above polls the file itself because its content may lag the screen. The '!'
        // only quiets the nullable path.
        Assert.Contains("notes.txt", File.ReadAllText(_paths.WorkingSetsFile!));
    }

    [Fact]
    public void MRenamesTheMarkedFilesByTheNameMask()
    {
        // other.txt is added after start and waited for, so two files are listed. Ctrl+A marks
        // both, and M opens the name-mask form.
        File.WriteAllText(Path.Join(Left, "other.txt"), "other\n");
        Screen(text => text.Contains("other.txt"));
        Press("A", KeyMods.Ctrl);
        Press("M");
        Screen(text => text.Contains("Name mask"));
        // The field is cleared with Ctrl+U before the mask is typed. As the assertions below show,
        // [N]-[C] turns notes.txt into notes-1.txt and other.txt into other-2.txt, and the
        // extension is kept.
        Press("U", KeyMods.Ctrl);
        Type("[N]-[C]");
        // The preview text is kept so the order in which it lists the two renames can be checked.
        var preview = Screen(text => text.Contains("2 items will be renamed"));
        Press("Enter");
        // The wait counts the files on disk ending in -1.txt or -2.txt until both renames are
        // done.
        Screen(_ => Directory.GetFiles(Left).Count(file => file.EndsWith("-1.txt") || file.EndsWith("-2.txt")) == 2);
        // Each name takes one number of the counter, in the order the preview lists them.
        Assert.Equal(["notes-", "other-"], Directory.GetFiles(Left).Select(Path.GetFileName).Select(name => name![..6]).Order());
        // Both stems, notes- and other-, are six characters long. So [..6] and [6..] split every
        // new name into stem and counter part, whichever file got which number.
        Assert.Equal(["1.txt", "2.txt"], Directory.GetFiles(Left).Select(Path.GetFileName).Select(name => name![6..]).Order());
        // That is the panel's order (by name), not the folder's.
        Assert.True(preview.IndexOf("notes-1.txt") is > 0 and var first && first < preview.IndexOf("other-2.txt"));
        // This pins the pairing: notes.txt got 1 and other.txt got 2.
        Assert.True(File.Exists(Path.Join(Left, "notes-1.txt")) && File.Exists(Path.Join(Left, "other-2.txt")));
    }

    [Fact]
    public void AltF6MakesASymbolicLinkInTheTargetFolder()
    {
        // The TARGET listing is read again first: a review made while it still settles asks to be made again.
        File.WriteAllText(Path.Join(Right, "listed.txt"), "");
        // Tab and Ctrl+R make the right panel read its folder again until listed.txt shows. Tab
        // and Down then focus notes.txt in the left panel.
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("listed.txt"));
        Press("Tab");
        Press("Down");
        // A panel that moved while the review was open sends it back, as the review then says; it is made again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Each try sleeps 700 ms for the panels to settle and reads the screen with an
            // always-true wait. The loop stops at the first Approve that the review-again text
            // does not answer, and after three tries the link checks decide.
            Thread.Sleep(700);
            Screen(_ => true);
            Press("F6", KeyMods.Alt);
            Screen(text => text.Contains("will be created"));
            Approve();
            if (!Screen(_ => true).Contains("press Esc and review again")) break;
            Press("Escape");
        }
        var link = new FileInfo(Path.Join(Right, "notes.txt"));
        // FileInfo caches what it read, so Refresh runs on every poll until LinkTarget shows a
        // link. The target must be the absolute left path of notes.txt.
        Screen(_ => { link.Refresh(); return link.LinkTarget is not null; });
        Assert.Equal(Path.Join(Left, "notes.txt"), link.LinkTarget);
    }

    [Fact]
    public void EqualsComparesThePanelsAndMarksWhatDiffers()
    {
        // The right copy gets the same bytes and the same last-write time as the left file, so the
        // compare counts it as equal. only.txt exists on the right alone.
        File.WriteAllText(Path.Join(Right, "notes.txt"), "hello from the left panel\n");
        File.SetLastWriteTimeUtc(Path.Join(Right, "notes.txt"), File.GetLastWriteTimeUtc(Path.Join(Left, "notes.txt")));
        File.WriteAllText(Path.Join(Right, "only.txt"), "only right\n");
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("only.txt"));
        // = is sent as text, and Enter accepts the compare form with its defaults.
        Text("=");
        Assert.Contains("COMPARE DIRECTORIES", Screen(text => text.Contains("COMPARE DIRECTORIES")));
        Press("Enter");
        // notes.txt is the same on both sides; only.txt, on the right alone, is marked there.
        var result = Screen(text => !text.Contains("COMPAR") && text.Contains("Right 1 marked"));
        // The status line gives both marked counts. The wait first needs the compare screens gone,
        // matched by their shared prefix COMPAR.
        Assert.Contains("Left 0 marked   Right 1 marked", result);
    }

    [Fact]
    public void CompareWithSubfoldersReviewsASynchronizationThatCopiesWhatDiffers()
    {
        // Left gains sub/inner.txt and Right gains only.txt, while notes.txt is only on the left.
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        File.WriteAllText(Path.Join(Left, "sub", "inner.txt"), "inner\n");
        File.WriteAllText(Path.Join(Right, "only.txt"), "only right\n");
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("only.txt"));
        Press("Tab");
        // Back in the left panel, Ctrl+R rereads it too, so both panels hold fresh listings.
        Press("R", KeyMods.Ctrl);
        // Compare gives up on panels still refreshing after 5 s, so it starts once both have settled.
        Screen(text => text.Contains("sub/") && !text.Contains("refreshing"));
        Text("=");
        // The form opens once both panel paths are checked; the keys below are its own.
        Screen(text => text.Contains("Up/Down Field"));
        // Three Downs reach the field that Space toggles, the one that brings sub/ into the
        // review. Enter then turns the compare into a synchronize review.
        Press("Down");
        Press("Down");
        Press("Down");
        Press("Space");
        Press("Enter");
        var review = Screen(text => text.Contains("SYNCHRONIZE"));
        // Both left-only entries are copied: the whole sub/ folder and notes.txt.
        Assert.Contains("copy    sub/", review);
        Assert.Contains("copy    notes.txt", review);
        // The review opened on the compare's own key, so for 250 ms only Esc acts.
        Thread.Sleep(300);
        // M steps the mode: MIRROR would remove only.txt, and the next M, UPDATE, keeps it. The
        // Approve that follows therefore runs UPDATE.
        Press("M");
        Assert.Contains("REMOVE  only.txt", Screen(text => text.Contains("MIRROR")));
        Press("M");
        Assert.Contains("keep    only.txt", Screen(text => text.Contains("UPDATE")));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "sub", "inner.txt")) && File.Exists(Path.Join(Right, "notes.txt")));
        Assert.Equal("inner\n", File.ReadAllText(Path.Join(Right, "sub", "inner.txt")));
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
        // Under UPDATE only.txt survives, while sub/inner.txt and notes.txt arrive with the left
        // side's content.
        Assert.True(File.Exists(Path.Join(Right, "only.txt")));
    }

    [Fact]
    public void AMirrorWithPRemovesWhatOnlyTheTargetHasForGood()
    {
        // This starts as the compare test does: notes.txt is equal by bytes and time, and only.txt
        // is on the right alone.
        File.WriteAllText(Path.Join(Right, "notes.txt"), "hello from the left panel\n");
        File.SetLastWriteTimeUtc(Path.Join(Right, "notes.txt"), File.GetLastWriteTimeUtc(Path.Join(Left, "notes.txt")));
        File.WriteAllText(Path.Join(Right, "only.txt"), "only right\n");
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("only.txt"));
        Press("Tab");
        // PermanentMirrorReview returns the review screen of the permanent mirror, which must list
        // only.txt under DELETE.
        Assert.Contains("DELETE  only.txt", PermanentMirrorReview());
        // Enter leads to a confirmation, where the word delete is typed before Approve.
        Press("Enter");
        Type("delete");
        Approve();
        Screen(_ => !File.Exists(Path.Join(Right, "only.txt")));
        Assert.False(File.Exists(Path.Join(Right, "only.txt")));
        // notes.txt, equal on both sides, is left in place.
        Assert.True(File.Exists(Path.Join(Right, "notes.txt")));
    }

    [Fact]
    public void ROnADiskImageListsItsDeletedFileF3ReadsItAndF5ReviewsItsRecovery()
    {
        // The helper leaves the deleted gone-report.txt focused in the scanned image, and F3 shows
        // its recovered text.
        var (_, original) = ScanImageWithDeletedFile();
        Press("F3");
        Assert.Contains("recover these deleted lines", Screen(text => text.Contains("recover these deleted lines")));
        Press("Escape");
        // The wait needs the viewer closed, so that F5 acts on the panel.
        Screen(text => text.Contains("gone-report.txt") && !text.Contains("READ-ONLY VIEW"));
        Press("F5");
        var review = Screen(text => text.Contains("RECOVER / IMAGE") && text.Contains("Ready."));
        // The review shows its target as To followed by a quoted path. The two Replace calls turn
        // that into '> path', so the check reads the target as the folder Right.
        Assert.Contains("> " + Right, review.Replace("To    \"", "> ").Replace("\"", ""));
        Assert.Contains("gone-report.txt", review);
        Approve();
        JobsTakenIn();
        // The recovered file must match the original byte for byte, all 8,400 bytes of it.
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(Path.Join(Right, "gone-report.txt")));
    }

    [Fact]
    public void F5RefusesToRecoverFromADiskImageWrittenSinceItsScan()
    {
        var (image, _) = ScanImageWithDeletedFile();
        // After the scan, one byte is written at the image's last offset. FileShare.ReadWrite lets
        // this handle open alongside any handle the session holds.
        using (var write = File.OpenHandle(image, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            RandomAccess.Write(write, new byte[] { 0xA5 }, RandomAccess.GetLength(write) - 1);
        Press("F5");
        // The review reports the changed evidence. Approve is still pressed, and once the job is
        // taken in, Right must be empty.
        Assert.Contains("evidence changed", Screen(text => text.Contains("RECOVER / IMAGE") && text.Contains("evidence changed")));
        Approve();
        JobsTakenIn();
        Assert.Empty(Directory.GetFileSystemEntries(Right));
    }

    /// <summary>A FAT image in the left panel holding one deleted file, scanned with R, the file focused.</summary>
    private (string Image, string Original) ScanImageWithDeletedFile()
    {
        // The original is built in a staging folder under the temp root, outside both panels: 300
        // copies of a 28-character line, 8,400 bytes in all.
        var staging = Path.Join(_root, "staging");
        Directory.CreateDirectory(staging);
        var original = Path.Join(staging, "gone-report.txt");
        File.WriteAllText(original, string.Concat(Enumerable.Repeat("recover these deleted lines\n", 300)));
        var image = Path.Join(Left, "disk.img");
        // mkfs.fat -C creates the image file itself, as FAT16. mcopy puts the original in the
        // image root and mdel deletes it there, so the file is left only as a deleted entry.
        Tool("mkfs.fat", "-C", "-F", "16", "-n", "LANTEZO", image, "16384");
        Tool("mcopy", "-i", image, original, "::/");
        Tool("mdel", "-i", image, "::/gone-report.txt");
        // Ctrl+R shows disk.img, which sorts before notes.txt, so one Down focuses it and R scans
        // it. The scan must say deleted items and list the file, and the last Down focuses that
        // file.
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("disk.img"));
        Press("Down");
        Press("R");
        Assert.Contains("deleted items", Screen(text => text.Contains("gone-report.txt")));
        Press("Down");
        return (image, original);
    }
    internal static void Tool(string name, params string[] args)
    {
        // Both streams are redirected. Stdout is read asynchronously while stderr is read to its
        // end, so neither pipe can fill and stall the child while the other is drained.
        var start = new System.Diagnostics.ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // MTOOLS_SKIP_CHECK is set only in the child's environment, for the mtools commands.
        start.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit fails the test, with the tool name and both outputs in the message.
        Assert.True(process.ExitCode == 0, $"{name} failed: {error}{output.Result}");
    }

    [Fact]
    public void EnterOpensAZipAsAFolderF3ReadsF5ExtractsAndBackspaceLeavesIt()
    {
        // MakeZip leaves bundle.zip as the only left file, so one Down focuses it and Enter opens
        // it as a folder.
        MakeZip();
        Press("Down");
        Press("Enter");
        Assert.Contains("inside.txt", Screen(text => text.Contains("inside.txt")));
        Press("Down");
        Press("F3");
        Assert.Contains("packed words", Screen(text => text.Contains("packed words")));
        Press("Escape");
        Screen(text => text.Contains("inside.txt") && !text.Contains("READ-ONLY VIEW"));
        Press("F5");
        // F5 from inside the archive opens EXTRACT with Right as the target. The quoted To path is
        // rewritten as '> path' for the check.
        Assert.Contains("> " + Right, Screen(text => text.Contains("EXTRACT") && text.Contains("Ready.")).Replace("To    \"", "> ").Replace("\"", ""));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "inside.txt")));
        Assert.Equal("packed words\n", File.ReadAllText(Path.Join(Right, "inside.txt")));
        // Back leaves the archive with the cursor on bundle.zip, which the '>' row mark shows.
        Press("Back");
        Assert.Contains(">  bundle.zip", Screen(text => text.Contains(">  bundle.zip")));
    }

    [Fact]
    public void EnterOpensATarThroughTheArchiveReader()
    {
        var staging = Path.Join(_root, "staging");
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Join(staging, "tarred.txt"), "tarred words\n");
        // includeBaseDirectory is false, so tarred.txt sits at the archive root. notes.txt stays,
        // and bundle.tar, which sorts before it, is focused by one Down after the reread.
        System.Formats.Tar.TarFile.CreateFromDirectory(staging, Path.Join(Left, "bundle.tar"), false);
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("bundle.tar"));
        Press("Down");
        Press("Enter");
        Assert.Contains("tarred.txt", Screen(text => text.Contains("tarred.txt")));
        // The rows above tarred.txt are not fixed here, so Down is pressed up to three times until
        // the cursor row shows it.
        for (var row = 0; row < 3 && !Screen(_ => true).Contains(">  tarred.txt"); row++) Press("Down");
        Press("F3");
        Assert.Contains("tarred words", Screen(text => text.Contains("tarred words")));
        Press("Escape");
        Screen(text => text.Contains("tarred.txt") && !text.Contains("READ-ONLY VIEW"));
        Press("F5");
        Screen(text => text.Contains("EXTRACT") && text.Contains("Ready."));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "tarred.txt")));
        // Extraction must reproduce the staged file byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Join(staging, "tarred.txt")), File.ReadAllBytes(Path.Join(Right, "tarred.txt")));
        Press("Back");
        Assert.Contains(">  bundle.tar", Screen(text => text.Contains(">  bundle.tar")));
    }

    /// <summary>
    /// The archive-changing keys reach their reviews. Here (as root, as in CI) the confined archive worker
    /// is not offered, so each review shows its refusal; Esc leaves the archive and TARGET as they were.
    /// </summary>
    [Fact]
    public void ArchiveKeysReachTheirReviewsAndEscapeChangesNothing()
    {
        // The zip's bytes are kept to prove that no review changed it.
        MakeZip();
        var bytes = File.ReadAllBytes(Path.Join(Left, "bundle.zip"));
        Press("Down");
        // Alt+F5 on bundle.zip opens the pack review. Each wait needs Checking gone, so the title
        // is asserted on the settled review.
        Press("F5", KeyMods.Alt);
        Assert.Contains("PACK / NEW ARCHIVE", Screen(text => text.Contains("PACK / NEW ARCHIVE") && !text.Contains("Checking")));
        Press("Escape");
        Press("Enter");
        Screen(text => text.Contains("inside.txt"));
        Press("Down");
        // Inside the archive, F8, F4 and F7 each open their own review, and Escape must close each
        // one back to the member list.
        foreach (var (key, title) in new[] { ("F8", "REMOVE ARCHIVE MEMBERS"), ("F4", "PRIVATE ARCHIVE EDIT"), ("F7", "NEW ARCHIVE FOLDER") })
        {
            Press(key);
            Assert.Contains(title, Screen(text => text.Contains(title) && !text.Contains("Checking")));
            Press("Escape");
            Screen(text => text.Contains("inside.txt") && !text.Contains(title));
        }
        // From the right panel, with extra.txt focused, F5 offers to add it to the archive that is
        // open on the left.
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("extra.txt"));
        Press("Down");
        Press("F5");
        Assert.Contains("ADD TO ARCHIVE", Screen(text => text.Contains("ADD TO ARCHIVE") && !text.Contains("Checking")));
        Press("Escape");
        Screen(text => !text.Contains("ADD TO ARCHIVE"));
        // After the Escapes the archive bytes are unchanged, and Right still holds extra.txt
        // alone.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Join(Left, "bundle.zip")));
        Assert.Equal(["extra.txt"], Directory.GetFiles(Right).Select(Path.GetFileName));
    }

    private void MakeZip()
    {
        var zip = Path.Join(Left, "bundle.zip");
        // The inner using closes the entry writer before the archive is disposed, so the entry is
        // complete when the zip is written.
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("inside.txt").Open()))
            writer.Write("packed words\n");
        // Deleting notes.txt makes bundle.zip the left panel's only file, and extra.txt gives the
        // right panel a file to add. The wait needs the reread to show both changes on the left.
        File.Delete(Path.Join(Left, "notes.txt"));
        File.WriteAllText(Path.Join(Right, "extra.txt"), "extra\n");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("bundle.zip") && !text.Contains("notes.txt"));
    }
}
