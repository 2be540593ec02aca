/*
 * Builds the help atlas and lays it out for one screen width. ComposeHelp first reads key names
 * from the keymap. It then fills an ordered list of paragraphs, each with a tone: Accent section
 * names, tabbed key rows from HelpTable, and prose, some of it chosen by vi mode or by operating
 * system. Host paragraphs are appended after the built-in ones, every text passes through
 * HostText, and empty results are dropped. Each kept paragraph becomes lines through HelpKeyRow or
 * TerminalText.WordWrap. Its heading and ruler entries record the line count reached just before
 * it, which keeps them aligned with the returned lines.
 */
namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Lays the help atlas out for a screen of the given width. All three lists share one index
    /// space: Headings and Rulers hold indexes into Lines. Headings gives the first line of each
    /// Accent paragraph. Rulers gives, for each shown paragraph, its first line and its text on one
    /// line. Only the wrapping depends on width. Heading texts, and the ruler texts of prose
    /// paragraphs, are the same at every width.
    /// </summary>
    private (List<(string Line, FrameTone Tone)> Lines, List<(int Line, string Heading)> Headings,
        List<(int Line, string Ruler)> Rulers) ComposeHelp(int width)
    {
        // Each key name is read from the current keymap, so a remapped command shows its own
        // gesture. When the keymap returns null for a command, the default after ?? is used
        // instead. Only text built from these variables follows a remap; key names written
        // literally elsewhere in the atlas stay as written.
        string fiveKey = _keymap.GetGestureText("file.copy") ?? "F5";
        // sixKey appears twice: in the transfers table, where it is joined to fiveKey with a
        // slash, and at the start of the move paragraph. The F6 mentions in the archive, server,
        // set and viewer paragraphs are literal text and stay F6 after a remap.
        string sixKey = _keymap.GetGestureText("file.move") ?? "F6";
        // threeKey heads both the Inspect key row and the viewer sentence that follows it. The
        // other F3 mentions, such as reading an archive member or a remote file, are literal.
        string threeKey = _keymap.GetGestureText("file.view") ?? "F3";
        // f1Key names the atlas toggle in the terminal notes table and in the closing paragraph.
        // The narrow-terminal paragraph writes F1 as plain text, so that sentence keeps F1 even
        // when app.help is remapped.
        string f1Key = _keymap.GetGestureText("app.help") ?? "F1";
        // sevenKey is read only by the Find table's key column. The Find prose repeats the lookup
        // inline instead of reading this variable.
        string sevenKey = _keymap.GetGestureText("search.find") ?? "Alt+F7";
        // equalsKey is placed after the literal "= or" in the compare table. With no mapping, that
        // key column reads "= or Ctrl+F10".
        string equalsKey = _keymap.GetGestureText("compare.dirs") ?? "Ctrl+F10";
        // eightKey is interpolated on its own into the key column of the bin row. The archive
        // removal paragraph later names F8 literally.
        string eightKey = _keymap.GetGestureText("file.delete") ?? "F8";
        // deleteKey fills the key column of the permanent deletion row. With no mapping it reads
        // Shift+F8, the same text the archive removal paragraph writes literally.
        string deleteKey = _keymap.GetGestureText("file.deletePermanent") ?? "Shift+F8";
        // These two fallbacks are used verbatim both in the key column of the Inspect table and
        // inside the clipboard paragraph. A change here shows up in both places.
        string copyPathsKey = _keymap.GetGestureText("clipboard.copyPaths") ?? "C, Copy the path";
        string copyNamesKey = _keymap.GetGestureText("clipboard.copyNames") ?? "C, Copy the name";
        // Each entry is one paragraph with its tone. The Accent tone is what makes an entry a
        // section heading in the layout loop below. The loop also lays out any paragraph whose
        // text holds a tab as a key row rather than as wrapped prose.
        var paragraphs = new List<(string Text, FrameTone Tone)>
        {
            ("PANELS", FrameTone.Accent),
        };
        // Rows that come out of HelpTable go through the same loop. Whether they are laid out as
        // key rows depends on the tab check there.
        paragraphs.AddRange(HelpTable(
            ("Tab", "swaps ACTIVE and TARGET"),
            ("Enter", "opens a folder or follows a link"),
            ("Backspace", "goes to the parent folder"),
            ("Space/Insert", "marks a row; U unmarks both panels"),
            _viKeys ? ("/ or S", "jumps to a name as you type it") : ("S", "jumps to a name as you type it"),
            _viKeys ? ("C or :", "Actions: the filter, Checksums and more") : ("/", "filters the panel"),
            ("?", "opens this Help, as F1 does"),
            ("Ctrl+L", "opens a location"),
            ("Alt+T", "switches full, long and brief listings"),
            ("Ctrl+Space", "counts folder sizes"),
            ("Ctrl+T/Ctrl+W", "opens or closes a tab"),
            ("'", "opens the hotlist of bookmarked folders"),
            ("~", "goes to your home folder"),
            ("Alt+.", "shows or hides hidden files")));
        // The PANELS prose starts here, after the table rows. It names Tab and Enter but holds no
        // tab character, so the loop wraps it as prose and records its whole text as a single
        // ruler.
        paragraphs.Add(("Tab swaps ACTIVE and TARGET. Enter opens a directory, follows a link to its real folder, and the parent row goes back.", FrameTone.Default));
        // Each Add appends exactly one paragraph, and after layout each paragraph gives exactly
        // one ruler entry, however many lines WordWrap makes of it at the given width.
        paragraphs.Add(("Ctrl+T opens this folder in a new tab; Ctrl+Up opens the focused folder. Ctrl+W closes a tab, keeping one per panel.", FrameTone.Default));
        // Paragraphs keep their insertion order. This one is laid out directly under the Ctrl+T
        // sentence, and its ruler index is the line count after that sentence's wrapped lines.
        paragraphs.Add(("Ctrl+Tab and Ctrl+Shift+Tab cycle this panel's tabs. Each tab keeps its own location, marks, sort and history.", FrameTone.Default));
        // All PANELS prose passes FrameTone.Default. The loop copies a paragraph's tone onto each
        // of its lines, so the tone chosen here is the only thing that sets how these lines are
        // marked.
        paragraphs.Add(("Plain . and , switch to the next and previous tab when SSH or tmux does not relay modified Tab keys.", FrameTone.Default));
        // The bookmark hint depends on vi mode, because in vi mode Ctrl+D is half a page rather
        // than the Bookmarks command.
        paragraphs.Add(("' opens the hotlist of bookmarked local folders (" + (_viKeys ? "with vi keys Ctrl+D is half a page" : "the Bookmarks command, Ctrl+D, too where it arrives") + "): Enter or 1-9 goes there in the ACTIVE panel, A adds the ACTIVE folder, D removes one. It is kept in terminal-bookmarks.json in the settings folder. Alt+. hides or shows hidden files and folders (dot names on Unix, Hidden and System items on Windows) in every panel and tab.", FrameTone.Default));
        // The Back and Forward keys in this sentence are literal text. No keymap lookup feeds this
        // string, so a remapped navigation command leaves it unchanged.
        paragraphs.Add(("Backspace or Ctrl+PgUp opens Parent. Alt+Left/Right goes Back/Forward in this panel; [ and ] are plain-key alternatives.", FrameTone.Default));
        // Marking and unmarking appear both in the Space/Insert table row and in this sentence.
        // Each is its own paragraph, so each is laid out on its own lines with its own ruler.
        paragraphs.Add(("Arrows, PgUp/PgDn, Home/End move focus. Space or Insert marks a row. Ctrl+A marks visible rows; U unmarks both panels.", FrameTone.Default));
        // The |, = and @ marks here are ordinary characters. Only a tab makes a paragraph a key
        // row, so this one goes through the prose path.
        paragraphs.Add(("Names end with ls -F marks: / folder, @ link, | FIFO, = socket, * executable. Wide panels add size and time; the focused line shows mode, owner and a link's target.", FrameTone.Default));
        // This is the longest PANELS paragraph. WordWrap breaks it at the given width, but the
        // rulers list still holds it as one entry, with its whole text, at its first line.
        paragraphs.Add(("Mouse: click a file row to focus and select its panel, right-click (or Shift+click) toggles its mark, a double click opens it, and the wheel scrolls three rows (three lines in the viewer). The mouse's Back and Forward buttons do what Alt+Left and Alt+Right do, where the terminal reports them (Windows Terminal does not). In Operations and a job's details, Find results, disk usage, the hotlist, the Actions menu and retained edits a click chooses a row and a double click opens it; the wheel also moves through Help and file diff. Reviews and approvals take keys only.", FrameTone.Default));
        // Unlike the two table rows above, which become "/ or S" and "C or :" under _viKeys, this
        // sentence does not depend on _viKeys.
        paragraphs.Add(("/ filters the active panel (txt means *txt*); the header shows the mask and how many names it shows. S jumps to the first name that starts with (or else contains) what you type; Enter keeps that row, Esc returns, and N/P repeat forward/back. Ctrl+L opens a local path or typed provider address.", FrameTone.Default));
        // The 60 columns mentioned here are text only. The width used for layout is always the
        // width parameter passed to ComposeHelp.
        paragraphs.Add(("Size and Modified show at every width from 60 columns, compact in narrow panels: the time for today, month and day within half a year, else the year. Alt+T switches the active panel between the full listing, the long one (with mode and owner) and the brief one (names only).", FrameTone.Default));
        paragraphs.Add(("Ctrl+Space counts the marked folders' sizes, or the focused folder's, in the background (links are not followed; Esc stops). The marks row adds up the marked files and the counted folders, and says how many marked folders are not counted yet.", FrameTone.Default));
        // The Ctrl+F sort keys are written literally in one sentence, so the whole list wraps
        // together as a single prose paragraph.
        paragraphs.Add(("Ctrl+F3/F4/F5/F6/F7 sort by name/extension/time/size/provider order. Press the same sort key to reverse it.", FrameTone.Default));
        paragraphs.Add(("O opens a plain-key sort menu for SSH transports without modified F keys.", FrameTone.Default));
        // The index recorded for this heading is the line count at this point, which already
        // includes every PANELS table line and prose line above it.
        paragraphs.Add(("VI KEYS", FrameTone.Accent));
        // The vi section is added whatever _viKeys is. Its rows come from ViHelpRows and its prose
        // from ViHelpParagraphs.
        paragraphs.AddRange(HelpTable(ViHelpRows()));
        // ViHelpParagraphs supplies ready-made text and tone pairs. Their tones, and any tabs in
        // their texts, decide in the loop whether each one becomes a heading, a key row or prose.
        paragraphs.AddRange(ViHelpParagraphs());
        // An Accent paragraph is the only thing that marks a section. A new section therefore
        // needs just an Accent entry placed before its rows.
        paragraphs.Add(("PROMPTS", FrameTone.Accent));
        // Each pair passed to HelpTable is a key text followed by its description. The prompt rows
        // here use only literal keys.
        paragraphs.AddRange(HelpTable(
            ("Ctrl+U", "clears the line"),
            ("Ctrl+W", "deletes the word before"),
            ("Up/Down", "recall what was given before"),
            ("Tab", "completes a local path")));
        // Every section follows the same order: its heading, then its table rows, then its prose.
        // Lines, headings and rulers follow that order too, because they are built in one forward
        // pass.
        paragraphs.Add(("Every prompt edits like a shell line: Left/Right, Home/End or Ctrl+A/E, Ctrl+Left/Right or Alt+B/F by word, Backspace/Delete, Ctrl+W the word before, Ctrl+K to the end, Ctrl+U clears. Typing replaces a selected part. Pasted text is literal.", FrameTone.Default));
        // The file name terminal-history.json is plain text in this paragraph. Nothing in
        // ComposeHelp reads that file.
        paragraphs.Add(("Up and Down recall what Location, the copy and move destination, the filter and the mark masks were given before; Find's fields recall with Ctrl+P and Ctrl+N. Tab and Shift+Tab complete local paths and open provider locations in Location and the destination, and list the candidates when there are several. The history is kept in terminal-history.json in the settings folder; nothing with a password is kept.", FrameTone.Default));
        // The heading text keeps its ampersand and is recorded exactly as HostText returns it, so
        // the headings list holds the same string that is laid out.
        paragraphs.Add(("INSPECT & ACT", FrameTone.Accent));
        // The view key follows a remap of file.view; Alt+F3 stays literal.
        paragraphs.AddRange(HelpTable(
            ($"{threeKey}/Alt+F3", "views as text or hex"),
            ("A", "shows properties"),
            (_viKeys ? "C or :" : "C", "opens the Actions menu; typing filters it"),
            ("Ctrl+C/Ctrl+X", "copies or cuts to the file buffer"),
            ("B", "pastes the file buffer"),
            (copyPathsKey, "copies the path to the system clipboard"),
            (copyNamesKey, "copies the name to the system clipboard"),
            ("X", "edits bytes in hex"),
            ("Y", "lists interrupted hex saves")));
        // This paragraph passes FrameTone.Target, so all of its wrapped lines carry Target while
        // the Default prose around it does not. threeKey is interpolated at its start.
        paragraphs.Add(($"{threeKey} opens a read-only text viewer; Alt+F3 opens hex. Ctrl+R refreshes the active panel.", FrameTone.Target));
        // This is a three-way split: Windows first, then macOS. Every other system, not only
        // Linux, gets the last text.
        paragraphs.Add((OperatingSystem.IsWindows()
            ? "A shows the focused local item's Windows properties (or one marked item), including size, attributes, identity and timestamps. M reads the bound NTFS owner and access rules. G grants one explicit allow rule; U removes one numbered explicit allow rule on a file or qualified folder. These folder rules do not inherit to children. R reads again; Esc returns."
            : OperatingSystem.IsMacOS()
                ? "A shows one local item's Unix properties. M reviews one mode change when a Darwin writer is qualified; L reads its ordered extended ACL without changing it. R reads again; Esc returns."
                : "A shows the focused local item's Unix properties (or one marked item), including mode, owner, identity and timestamps. M reviews one Linux mode change. L reads access and directory default ACLs on ext4: N adds an access rule, U removes one named access rule, D adds a default rule, X reviews removal of directory defaults. Alt+Enter also works when sent; R reads again; Esc returns.",
            FrameTone.Default));
        paragraphs.Add(("Inside Properties, H lists extra-data names and sizes without reading values. I explains the inspected scope; Enter shows the exact focused name. Esc returns to Properties.", FrameTone.Default));
        // Although this paragraph and the next begin with "On Windows", they are added on every
        // system. Unlike the Properties paragraph above, they are not chosen by
        // OperatingSystem.IsWindows.
        paragraphs.Add(("On Windows, Ctrl+L then reg: opens Registry roots. Enter opens a key or a bounded value preview. HKCU changes require their own review; other roots are read-only.", FrameTone.Default));
        // The whole device paragraph is one entry, so it wraps as a single block and gets a single
        // ruler at its first line, however many steps it lists.
        paragraphs.Add(("On Windows, Ctrl+L then mtp: lists phones and cameras. Enter browses; F3 views a file read-only; F5 copies device items into a local TARGET. With a writable device TARGET, F5 reviews local files or bounded folder trees: existing files skip, folders merge, F6 move is unavailable. Inside writable storage F7 reviews one new device folder; F2 reviews one item rename. F8 permanently deletes one file: type delete, then Enter. The reviews bind current object and parent IDs. Device mutation release qualification still needs a live device.", FrameTone.Default));
        // The sentence names C whatever _viKeys is, while the Inspect table row shows "C or :"
        // when vi keys are on.
        paragraphs.Add(($"C opens LanteZo Actions for the active location; Up/Down chooses and Enter invokes the usual reviewed command. Shift+F10 also opens it when your terminal sends that modified key.", FrameTone.Default));
        // Ctrl+C and Ctrl+X here are literal, as they are in the Inspect table row
        // "Ctrl+C/Ctrl+X". Neither is read from the keymap.
        paragraphs.Add(("Ctrl+C copies or Ctrl+X cuts a frozen local selection into LanteZo's session-only buffer. Open a local target folder and press B (or Ctrl+V, where the terminal sends it as a key) for a fresh F5/F6 review. A copied buffer can be pasted again; once a move of cut items completes, the buffer is empty. The buffer is not the OS clipboard; pasted terminal text cannot act as files. Where a scan, a search or a comparison runs, Ctrl+C stops it instead, as its key row says.", FrameTone.Default));
        // Both clipboard variables are interpolated here. A remap of clipboard.copyPaths or
        // clipboard.copyNames therefore changes this sentence and the Inspect table rows together.
        paragraphs.Add(($"{copyPathsKey} copies the focused item's full path and {copyNamesKey} its name to the system clipboard (the folder's own on ..); the Actions menu (C) lists both, for terminals that keep those chords. On Checksums, Up/Down picks a hash and F5 copies it. LanteZo writes the clipboard and never reads it: the Windows clipboard, pbcopy on macOS, wl-copy, xclip or xsel on Linux. A name with a line break, a control or a bidi character is copied in its escaped form, and the message says so.", FrameTone.Default));
        // X and Y in this paragraph and the next match the literal X and Y rows of the Inspect
        // table. Neither is looked up in the keymap.
        paragraphs.Add(("X opens a fixed-length local hex patch editor. E reviews new byte values before staging them; U/Y undo/redo. S reviews a journaled in-place save; A creates an edited copy under a new name. Esc asks before discarding staged edits.", FrameTone.Default));
        paragraphs.Add(("Y lists interrupted hex-save journals, even when their original files are missing. Enter inspects the target and current range states. F or B chooses to finish or to roll back; type finish or rollback, then Enter applies it, only while the reviewed journal and file still match.", FrameTone.Default));
        // The FIND FILES heading is recorded at the line count after the last Inspect paragraph.
        paragraphs.Add(("FIND FILES", FrameTone.Accent));
        // This key column joins sevenKey to the literal "or F". With no mapping for search.find,
        // it reads "Alt+F7 or F".
        paragraphs.AddRange(HelpTable(
            ($"{sevenKey} or F", "finds files under this folder"),
            ("S/C", "skips the folder being read / stops"),
            ("Enter", "opens a result's folder"),
            ("P", "opens the results in a panel")));
        // This repeats the lookup and fallback used for sevenKey, so it gives the same text.
        paragraphs.Add(($"{(_keymap.GetGestureText("search.find") ?? "Alt+F7")} or F searches under the active folder by name masks and optional text. Results stream in; S skips the folder being read and C stops.", FrameTone.Default));
        // All keys in this archive-search paragraph are literal, including F5, F6 and F8, even
        // though fiveKey, sixKey and eightKey exist above.
        paragraphs.Add(("Inside archives searches member names (not contents). Find also starts from the folder open in an archive. Enter opens a result's folder with its exact member focused, even for duplicate names; F3 reads it. F5 reviews one unchanged original. P opens completed results as panel references: mark local items, then F5 or F6 reviews flat target names. In F5 review, F5 keeps relative folders on Linux. F6 follows only successfully moved references; F8 removes references and never originals.", FrameTone.Default));
        // Each section heading gets an entry in the headings list only because its tone is
        // FrameTone.Accent. The capital letters in its text have no effect on layout.
        paragraphs.Add(("ARCHIVES", FrameTone.Accent));
        // The archive rows use literal keys only, so this table is the same whatever the keymap
        // holds.
        paragraphs.AddRange(HelpTable(
            ("Enter", "opens an archive as a folder"),
            ("F3", "reads a member"),
            ("F5", "extracts the marked members"),
            ("Backspace", "leaves the archive at its root")));
        // Prose goes to WordWrap as one string, so the list of formats and extensions here is
        // broken only where WordWrap breaks it for the width.
        paragraphs.Add(("Enter opens a ZIP, TAR (also .tar.gz/.tgz/.tar.xz/.tar.zst…), 7z, RAR, ISO/UDF image or compressed file as a read-only folder; Backspace at its root returns. F3 reads a member; F5 extracts the marked members to the TARGET folder, asking or skipping when a name exists.", FrameTone.Default));
        // This password paragraph passes FrameTone.Muted, so every wrapped line of it is Muted.
        paragraphs.Add(("Passworded RAR and 7z archives ask in a masked prompt. A wrong password can be retried; Esc leaves the archive. The read key stays in this tab while you browse and is forgotten when you leave it. Ctrl+U clears the password field.", FrameTone.Muted));
        paragraphs.Add(("DISK-IMAGE RECOVERY", FrameTone.Accent));
        // The key text "R in /dev" contains spaces. It is passed to HelpTable like any other key
        // string.
        paragraphs.AddRange(HelpTable(
            ("R", "scans a disk image for deleted items"),
            ("R in /dev", "scans a live disk, held exclusively (Linux)"),
            ("Enter", "opens a volume, a folder or evidence"),
            ("F5", "reviews recovery to TARGET")));
        // The recovery prose uses Default, Warning, Default and then Target in turn. Each tone
        // stays on all of its paragraph's lines.
        paragraphs.Add(("Focus a raw .img/.dd/.bin/.raw/.ima/.001 or fixed .vhd file and press R. A new tab lists its volumes and deleted items from NTFS, FAT or exFAT. Enter a volume or folder; the image is read-only. R within that tab rescans it.", FrameTone.Default));
        // FrameTone.Warning marks this paragraph about recoverability on every line it wraps to.
        paragraphs.Add(("The focused row names recoverability. Enter on a file and F3 on a folder show its full surviving evidence. Name-only and overwritten files have no readable content. F3 reads an available file; F5 reviews exact selected items and a local TARGET folder, including full paths and source evidence. Ask or Skip handles existing names; Operations records the outcome.", FrameTone.Warning));
        paragraphs.Add(("On Linux, R on a whole disk in /dev (such as sdb) reviews a scan of the live disk. It must be unmounted, with no other LanteZo running (an older one included); while it is read LanteZo holds it exclusively, so nothing can mount it. Recover to another disk.", FrameTone.Default));
        // Headings are positional, so this Target paragraph about archive edits falls under the
        // DISK-IMAGE RECOVERY heading simply because it is added before the next Accent entry.
        paragraphs.Add(("F4 on one ordinary member of a qualified outer archive makes a retained private edit. The editor changes only its copy. Enter then reviews the complete archive; a changed archive with the same member asks for rebase, typed before Enter. F5 saves a separate local copy, F8 discards the private copy, and E resumes a retained edit. An unavailable confined writer refuses the direct edit.", FrameTone.Target));
        // The REMOTE FOLDERS heading index counts every recovery line above it, including the
        // Target paragraph just added.
        paragraphs.Add(("REMOTE FOLDERS", FrameTone.Accent));
        // The key texts here are literal. The Ctrl+L row also appears in PANELS, and each copy
        // makes its own line and ruler.
        paragraphs.AddRange(HelpTable(
            ("Ctrl+L", "opens sftp://, ftpes:// and other addresses"),
            ("F5/F6", "reviews a copy / a move"),
            ("F4", "edits a server file privately"),
            ("Alt+F5", "reviews a new archive"),
            ("W", "lists working sets")));
        // The sample addresses inside this text are plain characters. The string has no $ prefix,
        // so nothing in it is interpolated.
        paragraphs.Add(("Ctrl+L opens a location. Enter sftp://user@host/path for a masked password, or sftp+agent://user@host/path for keys already in SSH_AUTH_SOCK. FTP uses ftpes://, ftps:// or ftp://. Leave passwords out of addresses. The first connection asks for fingerprint or certificate trust: type trust, then O trusts it until LanteZo exits and R remembers a verified identity; Esc rejects. A question that arrives while you work elsewhere waits: the status line counts it and F12 (Operations) opens it.", FrameTone.Default));
        // Warning tone on this paragraph sets it apart from the Default paragraph before it on
        // each of its lines.
        paragraphs.Add(("A changed SSH key or certificate requires typing CHANGE before O or R. Plain FTP requires typing PLAIN because it sends passwords and files unencrypted. F3 reads a remote file through its verified connection; Ctrl+R refreshes a remote folder.", FrameTone.Warning));
        // F5 and F6 here are literal, while the transfers table below uses fiveKey and sixKey. A
        // remap changes only that table and its two paragraphs.
        paragraphs.Add(("F5 reviews copies between local and server folders, or between two server folders. F2 chooses the conflict rule; F6 chooses server size or read-back verification; F3 opens complete source and proposed destination paths for each root, with arrows to select and scroll. Enter starts and F9 queues. F6 moves within one connected server by rename and refuses an occupied target name.", FrameTone.Default));
        // FrameTone.Target is used for both retained-edit paragraphs, here and under recovery. The
        // loop gives each of their lines that tone.
        paragraphs.Add(("F4 on an ordinary server file makes or resumes a retained private edit. The editor changes only that copy. Enter then reviews current server bytes before Commit; a changed file asks for overwrite and a missing name for create, typed before Enter. F5 saves a separate new local copy; F8 reviews Discard. E lists retained edits after navigation or restart.", FrameTone.Target));
        paragraphs.Add(("Alt+F5 reviews a new archive from the marked local roots (or focused item) into the TARGET folder. F2 chooses ZIP, TAR, compressed TAR, 7z, RAR5 or a single-file gzip/bzip2/Zstandard stream. The review shows why a format's confined writer is unavailable here; an existing name is never replaced by this action.", FrameTone.Default));
        // The working-set paragraph is the longest one in this section. It still produces a single
        // ruler holding its whole text.
        paragraphs.Add(("W lists persistent working sets. Alt+W or Ctrl+Shift+W collects visible marked items (or one focused Find result) as references. F7 creates a set, F2 renames one, F8 removes a set or reference without deleting an original. Enter on a reference opens its real folder; F5 reviews a copy of that original. P opens the set in a panel: mark local references for flat F5/F6 mappings, same-server references from several folders for one server F5/F6 review, or local files and archive members for one Linux F5 review into an existing local folder. F3 in extraction review shows complete source and target paths. F5 in the local copy review can keep relative folders on Linux. F6 follows only completed moves and needs writable set state.", FrameTone.Default));
        paragraphs.Add(("BULK RENAME", FrameTone.Accent));
        // The BULK RENAME table uses literal keys. M, Enter and Ctrl+Z do not follow a remap.
        paragraphs.AddRange(HelpTable(
            ("M", "renames the marked items by rules"),
            ("Enter", "submits the reviewed renames"),
            ("Ctrl+Z", "reviews an Undo")));
        // The rule tokens [N], [E], [C], [P], [YMD], [hms] and [N2-5] are literal characters of
        // the help text. The string has no $ prefix and no braces.
        paragraphs.Add(("M renames the marked items (or the focused one) by rules: name and extension masks with [N] [E] [C] [P] [YMD] [hms] [N2-5], search and replace (text or regex), case and counter. The preview shows every old and new name and stops on collisions.", FrameTone.Default));
        paragraphs.Add(($"Enter submits one Rename job bound to the reviewed items: an item replaced meanwhile keeps its name. Ctrl+Z reviews an Undo.", FrameTone.Default));
        paragraphs.Add(("QUICK VIEW AND LINKS", FrameTone.Accent));
        // Two rows make up this table. They pass through HelpTable and then HelpKeyRow like any
        // larger table.
        paragraphs.AddRange(HelpTable(
            ("Q", "shows the focused item in TARGET's place"),
            ("Alt+F6", "reviews links in the TARGET folder")));
        // The 32 KiB limit here is text only. Nothing in ComposeHelp uses that number.
        paragraphs.Add(("Q shows the ACTIVE panel's focused item where the TARGET panel was, and follows the focus: a text file's first lines, a binary file's first bytes in hex, a folder's counts and first names, a link's target, never followed. It reads local items only, at most 32 KiB of a file. F5 and F6 still go to the TARGET folder; Q or Esc gives the panel back.", FrameTone.Default));
        // The link paragraph is Default prose, and its literal F2, F3 and Ctrl+Z keys do not
        // follow a remap.
        paragraphs.Add(("Alt+F6 reviews a symbolic link in the TARGET folder to each marked or focused local file or folder; F2 makes hard links instead (junctions too, on Windows), and F3 stores a symbolic link's target relative to it. One link takes the name typed. Each row names what its link points to and why it cannot be made; Enter creates them as one job only when every one can, and Ctrl+Z reviews removing them while they are unchanged.", FrameTone.Default));
        paragraphs.Add(("COMPARE DIRECTORIES", FrameTone.Accent));
        // The first row's key column comes from equalsKey, with the literal "= or" in front of it.
        // The other compare rows are literal.
        paragraphs.AddRange(HelpTable(
            ($"= or {equalsKey}", "compares the two panels"),
            ("D/M", "picks the direction / Update or Mirror"),
            ("Space", "includes a step"),
            ("Enter", "runs the chosen steps")));
        // This repeats the lookup and fallback used for equalsKey.
        paragraphs.Add(($"{(_keymap.GetGestureText("compare.dirs") ?? "Ctrl+F10")} or = compares the two panels by name, size and time (optionally content) and marks what differs or exists on one side only in both panels, ready for F5. Nothing is written.", FrameTone.Default));
        // The bin's name comes from TerminalText.TheBin, the same as in the delete section.
        paragraphs.Add(($"With Include subfolders it reviews every difference below instead: D picks the direction, M Update or Mirror, Space includes a step, P removes permanently instead of to {TerminalText.TheBin}, Enter runs the chosen steps as one synchronization in Operations.", FrameTone.Default));
        paragraphs.Add(("COMPARE FILES", FrameTone.Accent));
        // The file-compare rows pass five literal pairs. "n/N" is a single key text, not two rows.
        paragraphs.AddRange(HelpTable(
            ("I", "compares two files"),
            ("n/N", "goes to the next / previous hunk"),
            ("Tab", "switches text and byte differences"),
            ("C", "marks tabs in the text"),
            ("P", "shows both complete paths")));
        // The whole file-compare description is one paragraph, so its hunk, byte and path
        // sentences wrap together and share one ruler entry.
        paragraphs.Add(($"I compares two marked ordinary local or connected server files, one marked file in each panel, or the focused file against its namesake in the other panel. Ctrl+I also works where the terminal distinguishes it from Tab. Text hunks show lines and line endings; Up/Down, j/k and n go to the next or previous hunk (n forward, N back, as in the viewer). Tab switches to exact byte differences, and C marks tabs in the text, as in the viewer. P shows both complete paths. Esc cancels or closes the read-only view.", FrameTone.Default));
        paragraphs.Add(("CHECKSUMS", FrameTone.Accent));
        // The checksum rows are literal, including Tab/Alt+A and F5, so fiveKey does not reach
        // this table.
        paragraphs.AddRange(HelpTable(
            ("H", "hashes the marked files with SHA-256"),
            ("Tab/Alt+A", "adds every kind, or back to SHA-256"),
            ("Up/Down", "picks a hash"),
            ("F5", "copies the picked hash to the clipboard"),
            ("V", "verifies a checksum file")));
        // The list of hash kinds in this sentence is text only and is wrapped like any other
        // prose.
        paragraphs.Add(("H hashes the marked files (or the focused one) with SHA-256 from a held handle; Tab or Alt+A adds Adler32, CRC-32, CRC64, MD5, SHA-1, SHA-384 and SHA-512. Type or paste an expected value to see which row MATCHES.", FrameTone.Default));
        // The V paragraph is the second and last checksum prose entry before the DISK USAGE
        // heading.
        paragraphs.Add(("V on a checksum file (SHA256SUMS, *.sha256, *.md5, *.sfv…) verifies the files it lists as a read-only job; Operations shows the counts and D lists mismatched or missing files.", FrameTone.Default));
        paragraphs.Add(("DISK USAGE", FrameTone.Accent));
        // This is the largest table. Its go-to row takes ": Go to" or "G" as the key text,
        // depending on _viKeys.
        paragraphs.AddRange(HelpTable(
            ("D", "analyzes this folder"),
            ("Enter/Backspace", "opens a folder / goes up"),
            ("M", "switches the measure"),
            ("C", "stops the scan, keeping what it read"),
            ("I", "lists unread and boundary items"),
            ("[ and ]", "step through the kept analyses"),
            ("N/S/F/T", "order by name, size, files or time; again reverses"),
            ("P", "groups the files by extension, type or age"),
            ("D in the table", "reviews moving the focused item to the bin"),
            ("R", "reads the folder shown again"),
            (_viKeys ? ": Go to" : "G", "goes to the item in the panel"),
            ("E", "exports a report"),
            ("X", "discards the analysis"),
            ("Esc", "returns to the panels and keeps it")));
        // The disk-usage prose uses literal keys. Its G and D mentions do not change with _viKeys,
        // unlike the go-to table row.
        paragraphs.Add(("D reads the active folder's metadata (never following a link or entering another mount) and lists what is inside by size, with each item's share and a bar. On-disk size counts file blocks but not folders' own blocks. Enter opens a folder, Backspace goes up, M switches between on-disk size, file size, unique size (hard links once) and file counts, C stops the scan and keeps what it read. I lists unread and boundary items; Enter there shows each complete path and reason.", FrameTone.Default));
        // The G paragraph writes F8 and Shift+F8 literally. eightKey and deleteKey are not used
        // here.
        paragraphs.Add(("G opens the focused item's folder in the active panel with the item focused, where F8 or Shift+F8 review removing it. E reviews an export of the captured folder view to a new Markdown, HTML or CSV report. Disk usage never changes an analyzed item.", FrameTone.Default));
        // The 100 columns and the four kept analyses in this text are wording only. Only the width
        // parameter affects layout.
        paragraphs.Add(("Esc returns to the panels and keeps the analysis, as G does: D comes back to it, and X discards it after asking. N, S, F and T order the table by name, size, file count or modification time, and the same key reverses the order; P groups the folder's files by extension, type or age, as the desktop does, and back. From 100 columns each row shows its file count and time, and the bar widens with the terminal; the line below the table gives the focused row's whole name. D in the table reviews moving the focused item to the bin in its panel, as F8 does there, and returns to the analysis; R then reads it again for new totals. R reads the folder shown again: at the top the whole analysis; below it, once the scan has finished, that folder as its own analysis, with the whole one kept for [ to return to. Analyzing another folder keeps a finished analysis too, up to four, as the desktop keeps tabs: [ and ] step through them, and D in a folder one covers returns to it. A kept analysis lets its scan go to free memory for the next; it still opens folders and switches the measure, and R reads it again to export it. The line above the table leads with the folder's total and its own unread and boundary items, with the rest of the analysis's counted as elsewhere. Hard links whose bytes a shared row counts once are marked H, with the size they share.", FrameTone.Default));
        paragraphs.Add(("REVIEWED TRANSFERS", FrameTone.Accent));
        // The first row joins fiveKey and sixKey with a slash. With no mapping for either, the key
        // column reads "F5/F6".
        paragraphs.AddRange(HelpTable(
            ($"{fiveKey}/{sixKey}", "reviews a copy / a move"),
            ("F2", "renames the focused item"),
            ("Shift+F5", "duplicates it"),
            ("Enter or F8", "starts; F9 queues"),
            ("Esc", "cancels the review")));
        // fiveKey begins the copy paragraph, so a remapped file.copy is named both here and in the
        // table row above.
        paragraphs.Add(($"{fiveKey} freezes the effective source selection and suggests the TARGET directory. No write starts on this key.", FrameTone.Default));
        // sixKey begins the move paragraph, which matches the key column of the first transfers
        // row.
        paragraphs.Add(($"{sixKey} reviews a move of ordinary files and folders. On one mount it renames each by identity; to another mount it copies, compares every byte, then deletes each source by identity. A folder merges into an existing folder of its name; each file name that collides there is decided in Operations.", FrameTone.Default));
        // The rename, duplicate and option keys in the next paragraphs are literal, so only
        // fiveKey and sixKey in this section follow the keymap.
        paragraphs.Add(("F2 renames one focused ordinary file or folder in its folder through the guarded Move review. In a qualified archive it reviews the complete native catalog and exact member scope; occupied names are refused.", FrameTone.Default));
        paragraphs.Add(("Shift+F5 duplicates one focused ordinary item after a same-folder exact-name review. Clear marks first; Escape creates nothing.", FrameTone.Default));
        paragraphs.Add(("F2 means Into folder; F3 means Use exact name. F4 includes or hides marked roots outside the filter.", FrameTone.Default));
        paragraphs.Add(("Inside Copy, F6 switches native/read-back verification and F7 toggles a 1 MiB/s limit.", FrameTone.Default));
        // Warning tone is given to this start and queue paragraph and to the next one, which sets
        // both apart from the Default transfer prose.
        paragraphs.Add(("Enter or F8 starts, F9 queues, Esc cancels the review; Alt+Left/Right steps through the other roots' mappings. Start stays unavailable until source and destination checks finish.", FrameTone.Warning));
        // The 250 ms figure is part of the text and is not used by the layout.
        paragraphs.Add(("Asks first: a review that Help, Quit or Operations closed onto, that a compare or a commit read started with its own key, or that got its key while it was still preparing, asks before acting. Its key (Enter, F8, F9, Y, D, F or B) opens a question on the bottom row that names the action; Y answers it, or Enter where a letter asked. A held or repeating key never approves, and for 250 ms after such a switch only Esc acts.", FrameTone.Warning));
        // On Windows, this paragraph takes the WindowsHighlights tone and ReplaceHelpText is
        // passed true. Elsewhere it takes the Default tone and the argument is false. The leading
        // sentence is the same on every system.
        paragraphs.Add(("Rename proposes the current name with its name part selected, on a server, in an archive, on a device and in the Registry too (an empty Registry name is refused); Shift+F5 proposes name (2).ext. " + ReplaceHelpText(OperatingSystem.IsWindows()), OperatingSystem.IsWindows() ? FrameTone.WindowsHighlights : FrameTone.Default));
        // The heading text depends on the OS. Headings are recorded from the text, so the heading
        // list carries whichever name was chosen here.
        paragraphs.Add((OperatingSystem.IsWindows() ? "RECYCLE BIN / DELETE" : "TRASH / DELETE", FrameTone.Accent));
        // Both delete keys follow remaps of file.delete and file.deletePermanent. F4 stays
        // literal.
        paragraphs.AddRange(HelpTable(
            ($"{eightKey}", $"reviews a move to {TerminalText.TheBin}"),
            ($"{deleteKey}", "reviews a permanent deletion"),
            ("F4", "includes hidden marks")));
        // These repeat the lookups and fallbacks used for eightKey and deleteKey.
        paragraphs.Add(($"{(_keymap.GetGestureText("file.delete") ?? "F8")} or Delete reviews moving marked local items to {TerminalText.TheBin}. Inside a qualified archive it reviews permanent removal of exact members: type delete, then Enter.", FrameTone.Default));
        // The permanent deletion paragraph passes FrameTone.Warning, while the bin paragraph above
        // it passes Default.
        paragraphs.Add(($"{(_keymap.GetGestureText("file.deletePermanent") ?? "Shift+F8")} or Shift+Delete reviews a permanent deletion with counted contents. Type delete, then Enter.", FrameTone.Warning));
        // This archive paragraph names F8 and Shift+F8 literally, unlike the two paragraphs above,
        // which look up file.delete and file.deletePermanent.
        paragraphs.Add(("Inside a qualified outer archive, F8 or Shift+F8 permanently removes only the reviewed visible marked members (or the focused one). F4 includes hidden marks; type delete, in any case, then Enter. Folder scope includes all descendants. There is no archive Trash. The removal and addition reviews list their roots on every row they have; Up/Down and PgUp/PgDn scroll a longer list.", FrameTone.Warning));
        paragraphs.Add(("Hidden marks stay out unless F4 includes them. Links are removed as links, never followed; mounted file systems inside a folder are kept.", FrameTone.Default));
        // The identity rule is given FrameTone.Muted on every line it wraps to.
        paragraphs.Add(("Each reviewed item is bound to its identity: anything replaced or changed after the review stays where it is.", FrameTone.Muted));
        // A slash in heading text is kept exactly as written in both the laid-out line and the
        // headings list.
        paragraphs.Add(("CREATE FOLDER / EMPTY FILE", FrameTone.Accent));
        // T and F7 are literal keys, so this two-row table does not follow a remap.
        paragraphs.AddRange(HelpTable(
            ("F7", "reviews a new folder"),
            ("T", "creates an empty file")));
        // The archive-target paragraphs after this one alternate between Default and Warning
        // tones, one tone to each paragraph.
        paragraphs.Add(("F7 reviews a new folder. In a qualified outer archive, it checks the complete native catalog before creating one entry. T creates an empty file in an ordinary local folder. Enter submits; Esc leaves the target unchanged.", FrameTone.Default));
        paragraphs.Add(("With local source and an outer archive target, F5 adds frozen local roots to a complete native review. F4 includes hidden marks; F2 cycles Ask, Skip and Replace: Ask leaves each name that collides to a decision in Operations, Skip keeps the existing member, and Replace asks for replace typed on the review, then replaces existing members without asking again. Enter starts; F9 queues. Local roots stay.", FrameTone.Default));
        // Warning applies to the single-stream paragraph and to the move paragraph after it.
        paragraphs.Add(("For one local file into an existing .gz, .bz2 or .zst stream, F5 reviews replacement of its entire payload. Type replace, then Enter or F9; the local input stays. Several files need a TAR archive. F6 cannot move into a standalone stream.", FrameTone.Warning));
        paragraphs.Add(("F6 to a qualified outer archive uses that same review and asks for move typed (move and replace with the Replace rule). After a verified archive save, only successfully archived, unchanged local roots are removed. Skipped and failed roots stay; archive moves do not use Trash.", FrameTone.Warning));
        paragraphs.Add(("UNDO", FrameTone.Accent));
        // The undo table has two literal rows. Ctrl+Z also appears in the rename, link and panel
        // sections, and each mention is laid out where it is added.
        paragraphs.AddRange(HelpTable(
            ("Ctrl+Z", "reviews the latest Undo"),
            ("U", "reviews the selected job's Undo in Operations")));
        // The restore wording comes from RecycleText.BareDestination, shared with the core job
        // text.
        paragraphs.Add(($"Ctrl+Z on panels reviews the most recent undoable operation; U in Operations reviews the selected job. Enter applies the recorded inverse: {LanteZo.Core.Jobs.RecycleText.BareDestination} restores, moves and renames back. Each step runs only while the item is unchanged.", FrameTone.Default));
        paragraphs.Add(("OPERATIONS & RECOVERY", FrameTone.Accent));
        // The Operations table is literal. F12 is not read from the keymap here.
        paragraphs.AddRange(HelpTable(
            ("F12", "lists the jobs"),
            ("D", "shows a job's details"),
            ("Enter", "opens a pending decision"),
            ("P/C", "pauses or resumes / cancels"),
            ("I", "lists interrupted copies"),
            ("E", "lists retained edits")));
        // This Operations prose is Default. The cleanup paragraph that follows is Warning.
        paragraphs.Add(("F12 lists jobs, starting at one that waits for a decision; PgUp/PgDn page through a long list, whose position shows on the title row. D inspects paged root outcomes and issues (G opens an issue's item in the panel); Enter opens a pending decision. P pauses/resumes; C cancels. E lists retained edits.", FrameTone.Default));
        paragraphs.Add(("I opens interrupted-copy evidence. C opens a cleanup review, which deletes only the exact approved incomplete artifact: type delete, then Enter.", FrameTone.Warning));
        paragraphs.Add(("EDITOR & SHELL", FrameTone.Accent));
        // E appears both here and in the Operations table. Each is its own key row and gets its
        // own ruler.
        paragraphs.AddRange(HelpTable(
            ("F4", "edits in your editor"),
            ("Ctrl+O", "opens a shell in this folder"),
            ("E", "lists retained edits")));
        // The editor fallback lists differ by OS. On Windows, variables are written without $.
        paragraphs.Add((OperatingSystem.IsWindows()
            ? "F4 opens a focused local file in VISUAL or EDITOR (else nvim, vim or nano). For a server or qualified archive member, F4 prepares a private copy and Enter opens the editor. Choose one that stays running until save; LanteZo rechecks when it exits."
            : "F4 opens a focused local file in $VISUAL or $EDITOR (else sensible-editor, editor, nano or vi). For a server or qualified archive member, F4 prepares a private copy and Enter deliberately opens the editor. The panels are rechecked afterwards.",
            FrameTone.Default));
        // The shell paragraph is chosen by OperatingSystem.IsWindows, and both variants share
        // their last two sentences word for word.
        paragraphs.Add((OperatingSystem.IsWindows()
            ? "Ctrl+O opens ComSpec (normally cmd.exe) in the active folder; type exit to return. Jobs keep running and their decisions wait in Operations. LanteZo does not review changes made in the shell."
            : "Ctrl+O opens your $SHELL in the active folder; type exit to return. Jobs keep running and their decisions wait in Operations. LanteZo does not review changes made in the shell.", FrameTone.Default));
        // The rules for accepted programs differ by OS. On Windows, quoting is described as
        // allowed; elsewhere, quotes and shell syntax are refused.
        paragraphs.Add((OperatingSystem.IsWindows()
            ? "Programs must be ordinary .exe files on local drives without junctions in the path. VISUAL or EDITOR may quote a program path or argument containing spaces."
            : "Programs must be absolute paths or found on an absolute PATH entry, owned by root or you and not writable by others. Quotes and other shell syntax in VISUAL or EDITOR are refused.", FrameTone.Muted));
        paragraphs.Add(("VIEWER", FrameTone.Accent));
        // The description in the ":" row depends on _viKeys, while the key text stays ":".
        paragraphs.AddRange(HelpTable(
            ("PgUp/PgDn", "pages; Up/Down a line"),
            ("/ and ?", "search forward and backward"),
            ("n/N", "go to the next match / the other way"),
            (":", _viKeys ? "lists its commands; :120 goes to line 120" : "goes to a line or byte"),
            ("F", "follows a growing file"),
            ("q or Esc", "closes the viewer")));
        // The viewer keys in this long paragraph are literal and do not depend on _viKeys. The
        // whole paragraph is one ruler.
        paragraphs.Add(("PgUp/PgDn, Space and b move through bounded pages; Up/Down, j/k and e/y move a line, d/u half a page; Home or g goes to the top and End or G to the end. Left/Right pan long lines; -S wraps them instead, -N hides or shows the line numbers, and -x sets tab stops of 8, 4 or 2 cells (file diff uses them too). -M switches to the minimal view, as less shows a file: the content on every row and one status row at the bottom, for this session. The header names the encoding (UTF-8, ASCII, UTF-16 LE BOM) and the last key's message. Tab changes text/hex mode; C marks tabs.", FrameTone.Default));
        // The second viewer paragraph is Default prose, like the one before it.
        paragraphs.Add(("/ searches forward and ? backward, in text or hex bytes, and shows a hit from the start of its line in reverse video; n repeats the search, N repeats it the other way, p finds the previous one. : goes to a line or byte; F follows the end of a growing file until a key is pressed; R rechecks the held file. F8 changes the text encoding. q or Esc closes the viewer.", FrameTone.Default));
        // The TERMINAL NOTES heading starts the last built-in section, and host paragraphs follow
        // after it.
        paragraphs.Add(("TERMINAL NOTES", FrameTone.Accent));
        // Closing the atlas uses the app.help gesture, so the table and the closing paragraph
        // follow a remap together.
        paragraphs.AddRange(HelpTable(
            (f1Key, "opens or closes this atlas"),
            ("/ and ?", "find text here forward / backward; n/N again"),
            (_viKeys ? "K (capital)" : "K", "opens Key capture"),
            ("F10", "opens Quit"),
            ("Ctrl+R", "repaints the screen")));
        // The keymap example inside this string is fixed text with escaped quotes. It always shows
        // file.copy with F5 and Alt+C, whatever the current keymap holds.
        paragraphs.Add(("K here opens key capture: it shows what each key delivers and what it would run. Shared commands can be remapped in terminal-keys.json in the settings folder, e.g. { \"file.copy\": [\"F5\", \"Alt+C\"] }.", FrameTone.Target));
        // The environment variable names here are plain text. ComposeHelp reads no environment
        // variables.
        paragraphs.Add(("Over SSH the server's clipboard is not yours: with LANTEZO_OSC52=1 copies reach your terminal's clipboard as OSC 52, where the terminal implements it (VTE terminals and the Windows console host do not). In tmux also set -g set-clipboard on; never allow-passthrough, which lets any program in any pane bypass tmux's escape filtering. Without LANTEZO_OSC52 nothing is sent to the terminal.", FrameTone.Default));
        // This paragraph writes F1 and ? literally, so it keeps F1 even when f1Key differs.
        paragraphs.Add(("Below 60 x 18, down to 40 x 12 (a tmux split, a phone), one panel browses: the arrows, Enter, Backspace, Tab and F3 to view a file act, F1 or ? opens Help, and the viewer reads. Reviews and approvals wait until the terminal is larger.", FrameTone.Default));
        paragraphs.Add(("lantezo-tui --choosedir FILE writes the active panel's folder to FILE when LanteZo exits, so a shell function can change to it: f=$(mktemp); lantezo-tui --choosedir \"$f\"; cd -- \"$(cat \"$f\")\"; rm -f \"$f\". After Ctrl+O the panel follows the folder the shell was last in (Linux and macOS). LANTEZO_TITLE=1 shows the active local folder in the terminal's title and restores the title at exit.", FrameTone.Default));
        // Muted tone marks the SSH and locale notes and the cursor note that follows.
        paragraphs.Add(("For SSH allocate a PTY with ssh -tt. NO_COLOR=1 keeps terminal defaults and reverse-video focus; a non-UTF-8 locale (LANG=C) gets ASCII symbols and escaped names; LANTEZO_CHARSET=utf-8 or --charset utf-8 says the terminal shows UTF-8 all the same, and ascii the other way. Ctrl+R repaints the whole screen.", FrameTone.Muted));
        paragraphs.Add(("The cursor rests at the start of the focused row as a steady underline, where screen readers, braille displays and magnifiers follow it. LANTEZO_CURSOR=visible shows the terminal's own cursor shape there; LANTEZO_CURSOR=hidden hides it in the corner.", FrameTone.Muted));
        // The theme picker and theme file names are text only. ComposeHelp reads no theme setting.
        paragraphs.Add(("T here opens the theme picker: ANSI (your terminal's own colors, the default), the desktop's themes and System, previewed live and saved to terminal-theme.json; --theme NAME or LANTEZO_THEME choose one for a session, and --colors none, 16, 256 or truecolor (or LANTEZO_COLORS) overrides the color depth Key capture reports. Painted themes need truecolor; at 16 colors every theme uses the ANSI table of your terminal's background.", FrameTone.Default));
        paragraphs.Add(("Your own themes, defined under \"themes\" in terminal-theme.json (Solarized, Gruvbox or Nord, say: a base theme and the colors that differ), are listed in the picker before System and checked as they show; ANSI follows a terminal palette set to them. LANTEZO_ICONS=nerd puts a Nerd Font icon before each name in the panels; other fonts show boxes, so they are off by default.", FrameTone.Default));
        // On Windows, this entry is an empty string. The loop below skips a paragraph whose text
        // is empty after HostText, so it then produces no line, heading or ruler.
        paragraphs.Add((OperatingSystem.IsWindows() ? "" : "Z on Panels or Operations suspends this Unix session. Run fg in the parent shell to return.", FrameTone.Default));
        // The last three built-in paragraphs use Muted, Warning and Success tones in turn.
        paragraphs.Add(("Names and errors escape control or invisible characters. Review shows exact path evidence before transfer.", FrameTone.Muted));
        paragraphs.Add(("Permanent deletions, overwrites and copies have no automatic Undo.", FrameTone.Warning));
        // This is the last built-in paragraph. f1Key at its start matches the first row of the
        // TERMINAL NOTES table.
        paragraphs.Add(($"{f1Key} opens or closes this key atlas. F10 opens Quit (Ctrl+Q too, pressed twice); active jobs can drain or be canceled there. After W (exit when idle) every page says [quits when idle: F10], nothing new starts, and F10 then Enter keeps LanteZo open.", FrameTone.Success));
        // The atlas is copied to an array before layout. HostHelpParagraphs is appended after it,
        // so host paragraphs always come after the last built-in paragraph.
        var atlas = paragraphs.ToArray();
        // These lists use unnamed tuple types. Tuple element names are not part of a tuple's type,
        // so the lists match the named tuples in the return type and are returned as they are.
        var lines = new List<(string, FrameTone)>();
        // headings only grows for Accent paragraphs that survive the empty check, so its count can
        // be smaller than the number of Accent entries added above.
        var headings = new List<(int, string)>();
        // rulers grows by exactly one entry per kept paragraph, whichever path the paragraph
        // takes, so its entries are in line order.
        var rulers = new List<(int, string)>();
        // HostText is applied to every paragraph, built-in and host alike. The empty check runs on
        // its result, not on the raw text, so a paragraph that HostText empties is also dropped.
        foreach (var paragraph in atlas
            .Concat(HostHelpParagraphs())
            .Select(item => (Text: HostText(item.Text), item.Tone))
            .Where(paragraph => paragraph.Text.Length > 0))
        {
            // The heading index is taken before this paragraph's lines are added, so it points at
            // the heading's first line. For example, with 12 lines already laid out, the heading
            // is recorded at 12. This happens before the tab check, so an Accent paragraph that
            // holds a tab is still listed as a heading.
            if (paragraph.Tone == FrameTone.Accent) headings.Add((lines.Count, paragraph.Text));
            // A tab marks a key row. It is laid out in columns by HelpKeyRow instead of being
            // word-wrapped.
            if (paragraph.Text.Contains('\t'))
            {
                // columns[0] is read below, so HelpKeyRow has to return at least one line for
                // every tabbed paragraph.
                var columns = HelpKeyRow(paragraph.Text, width);
                // The ruler joins the row's lines back into one string. The first line is kept as
                // it is, and each further line loses its leading blanks and is joined with one
                // space. For example, the lines "Tab   swaps ACTIVE" and "      and TARGET" become
                // "Tab   swaps ACTIVE and TARGET". It is indexed at the row's first line.
                rulers.Add((lines.Count, columns[0] + string.Concat(columns.Skip(1).Select(
                    line => " " + line.TrimStart()))));
                // Every column line keeps the paragraph's tone.
                lines.AddRange(columns.Select(line => (line, paragraph.Tone)));
                // This skips the prose path, so a key row is neither word-wrapped nor given a
                // second ruler.
                continue;
            }
            // For prose, the ruler is the unwrapped paragraph text, indexed at the paragraph's
            // first wrapped line. Unlike a key row, it does not change with width.
            rulers.Add((lines.Count, paragraph.Text));
            // Every wrapped line takes the paragraph's tone, so a Warning paragraph stays Warning
            // on all its lines.
            lines.AddRange(TerminalText.WordWrap(paragraph.Text, width).Select(line => (line, paragraph.Tone)));
        }
        // There is exactly one ruler for each paragraph kept after the empty check, and one
        // heading for each kept Accent paragraph. Their indexes are only as valid as the line
        // counts HelpKeyRow and WordWrap produce.
        return (lines, headings, rulers);
    }
}
