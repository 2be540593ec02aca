/*
 * Runs the Find feature of a local terminal session, along with background checks for look-alike
 * names. A form page edits a names mask, a text pattern and six toggles. StartSearch checks that
 * the root may be used, builds and validates a SearchQuery, and runs a SearchSession on a
 * long-running task. A 150 ms timer then polls the growing ResultSet into rows, and the results
 * page offers navigation, stop, skip, log and opening actions. All background work hands its
 * results back through _owner.TryPost. Shared state is _search (the current run), _searchForm,
 * _page, _status and _searchNotice; a run that _search no longer references is ignored whenever
 * its callbacks arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Selection;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>Looks for existing paths with the intended name in a different character composition: one visible encoding at a result, instead of two names that look alike.</summary>
    private void FindLocalLookAlikes(IReadOnlyList<string> paths, Action<Dictionary<string, string>> found)
    {
        // The list is copied before the task starts, so the background work reads a snapshot
        // rather than the caller's live list.
        string[] input = paths.ToArray();
        _ = Task.Factory.StartNew(() =>
        {
            Dictionary<string, string> result = new(StringComparer.Ordinal);
            // Trimming the trailing separator groups "a/b/" under "a" rather than "a/b". Roots and
            // bare names get a null or empty parent and fall into the "" group.
            foreach (IGrouping<string, string> group in input.GroupBy(path => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? "", StringComparer.Ordinal))
            {
                // With no parent folder there is nothing to list for these paths, so they get no
                // look-alike result.
                if (group.Key.Length == 0)
                {
                    continue;
                }

                List<string> names;
                // At most LookAlikeNeighbours entries are read per folder, as leaf names. A folder
                // that cannot be read adds no matches and does not stop the other groups.
                try { names = Directory.EnumerateFileSystemEntries(group.Key).Take(LookAlikeNeighbours).Select(LeafName).ToList(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { continue; }

                // The matches are keyed by the wanted leaf name, so every path in the group with
                // that leaf gets the same existing neighbour name.
                Dictionary<string, string> matches = LookAlikes(group.Select(LeafName), names);
                foreach (string path in group)
                {
                    if (matches.TryGetValue(LeafName(path), out string? correct))
                    {
                        result[path] = correct!;
                    }
                }
            }

            // The callback runs on the owner, never on this worker task. An empty dictionary is
            // still posted when nothing matched.
            _owner.TryPost(() => found(result), null);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>The archive case: the names are already listed, so only the neighbours are read.</summary>
    private void FindListedLookAlikes(IReadOnlyList<string> names, IReadOnlyList<string> neighbours, Action<Dictionary<string, string>> found)
    {
        // Both lists are copied for the same reason as in FindLocalLookAlikes; no folder is read
        // because the caller supplies the neighbours.
        string[] items = names.ToArray();
        string[] others = neighbours.ToArray();
        _ = Task.Factory.StartNew(() =>
        {
            Dictionary<string, string> result = LookAlikes(items, others);
            _owner.TryPost(() => found(result), null);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void OpenSearchForm() => OpenSearchForm(false);

    /// <summary>
    /// Two passes are used. The first call sends the root through WhenPanelPathAllowed, which
    /// re-enters with pathChecked true; only that second pass opens the form.
    /// </summary>
    private void OpenSearchForm(bool pathChecked)
    {
        if (ExitPending())
        {
            return;
        }

        // An archive location qualifies through its outer file, and OuterPath supplies the real
        // path that the permission check is given.
        if (Active.Location is not { } here || (!here.IsFileSystem && !InArchiveLocation(here)) || OuterPath(here) is not { } root)
        {
            _status = "Open an ordinary local folder or archive to search in.";
            return;
        }

        if (!pathChecked)
        {
            WhenPanelPathAllowed(
                root,
                () => OpenSearchForm(true),
                "Open an ordinary local folder or archive to search in.");
            return;
        }

        // Reopening keeps the field contents and the toggles but drops any earlier problem line.
        _searchForm.Problem = null;
        _page = Page.SearchForm;
    }

    /// <summary>
    /// Field numbers are 0 for Names, 1 for Text and 2 upward for the toggles. Field 7 (toggle 5)
    /// is Inside archives.
    /// </summary>
    private void SearchFormKey(KeyChord key, string? text)
    {
        SearchForm form = _searchForm;
        // Names, Text, then the toggles already shown as [x]/[ ], in their own order.
        int fields = 2 + SearchToggleLabels.Length;

        if (key == new KeyChord("Escape", KeyMods.None))
        {
            // A search that is still running is not left behind: Escape returns to its results
            // rather than to the panels.
            _page = _search is { Done: false } ? Page.SearchResults : Page.Panels;
            return;
        }

        if (key == new KeyChord("Enter", KeyMods.None))
        {
            StartSearch();
            return;
        }

        if (key == new KeyChord("F2", KeyMods.None) && _search is { } last)
        {
            // Rows are brought up to date before the old run is shown. The clamp covers a rewrite
            // that shrank them: Index 10 with 4 rows becomes 3, and with 0 rows it becomes 0.
            UpdateRows(last);
            last.Index = Math.Clamp(last.Index, 0, Math.Max(0, last.Rows.Count - 1));
            _page = Page.SearchResults;
            return;
        }

        if (key == new KeyChord("Down", KeyMods.None) || key == new KeyChord("Tab", KeyMods.None))
        {
            // Movement wraps both ways. If fields is 8, Down from 7 gives 0, and Up from 0 gives
            // (0 + 8 - 1) % 8 = 7.
            form.Field = (form.Field + 1) % fields;
            return;
        }

        if (key == new KeyChord("Up", KeyMods.None) || key == new KeyChord("Tab", KeyMods.Shift))
        {
            form.Field = (form.Field + fields - 1) % fields;
            return;
        }

        if (key == new KeyChord("P", KeyMods.Control) || key == new KeyChord("N", KeyMods.Control))
        {
            // Ctrl+P passes true and Ctrl+N false to RecallEntry. The history keys match the ones
            // StartSearch writes, and toggle rows have no history.
            if (form.Field < 2 && RecallEntry(form.Field == 0 ? "find-names" : "find-text", form.Field == 0 ? form.Names : form.Text, key.Key == "P") == PromptOutcome.Changed)
            {
                form.Problem = null;
            }

            return;
        }

        if (form.Field >= 2)
        {
            // Space counts whether it arrives as a key chord or as typed text; every other key is
            // ignored on a toggle row.
            if (key == new KeyChord("Space", KeyMods.None) || text == " ")
            {
                switch (form.Field - 2)
                {
                    case 0: form.Subfolders = !form.Subfolders; break;
                    case 1: form.Hidden = !form.Hidden; break;
                    case 2: form.MatchCase = !form.MatchCase; break;
                    case 3: form.WholeWords = !form.WholeWords; break;
                    case 4: form.Regex = !form.Regex; break;
                    case 5:
                        // Inside an archive the Archives toggle is locked, and pressing Space on
                        // it explains why instead of flipping it.
                        if (!InArchive(Active)) { form.Archives = !form.Archives; }
                        else { form.Problem = "Already inside an archive; this search stays in the current folder."; }

                        break;
                }

                // The archive warning stays shown while field 7 is focused inside an archive; any
                // other toggle press clears the problem line.
                if (form.Field != 7 || !InArchive(Active))
                {
                    form.Problem = null;
                }
            }

            return;
        }

        TerminalTextField field = form.Field == 0 ? form.Names : form.Text;
        if (field.Edit(key, text) == TerminalTextField.Result.Changed)
        {
            form.Problem = null;
        }
    }

    private void SearchPaste(string value)
    {
        SearchForm form = _searchForm;

        if (form.Field >= 2)
        {
            return;
        }

        // Pasting only reaches the two text fields, and whatever PasteLine returns replaces the
        // problem line.
        form.Problem = (form.Field == 0 ? form.Names : form.Text).PasteLine(value);
    }

    /// <summary>True while a Find runs.</summary>
    internal bool SearchRunningForTests => _search is { Done: false };

    private void StartSearch() => StartSearch(false);

    /// <summary>
    /// The check pass runs first, as in OpenSearchForm. The approval only starts the search if the
    /// page is still the same and form.State has not changed, so edits made while waiting are not
    /// searched with a stale approval.
    /// </summary>
    private void StartSearch(bool pathChecked)
    {
        SearchForm form = _searchForm;
        if (Active.Location is not { } here || (!here.IsFileSystem && !InArchiveLocation(here)) || OuterPath(here) is not { } root)
        {
            form.Problem = "Open an ordinary local folder or archive to search in.";
            return;
        }

        if (!pathChecked)
        {
            var asNow = PageAsNow();
            var state = form.State;
            WhenPathAllowed(
                root,
                () => asNow() && form.State == state,
                () =>
                {
                    form.Problem = null;
                    StartSearch(true);
                },
                "Open an ordinary local folder or archive to search in.",
                null,
                new ProblemLine(() => form.Problem, line =>
                {
                    form.Problem = line;
                }));
            return;
        }

        // The location already passed the test above, so a non-file-system location here is an
        // archive one.
        bool insideArchive = !here.IsFileSystem;

        // An empty or blank Names field searches with "*".
        if (!Mask.TryParse(string.IsNullOrWhiteSpace(form.Names.Text) ? "*" : form.Names.Text, out Mask mask, out string problem))
        {
            form.Problem = "Names: " + problem;
            return;
        }

        // Archive members are matched by name only, so any Text is refused whenever member names
        // would be searched.
        if ((form.Archives || insideArchive) && form.Text.Text.Length > 0)
        {
            form.Problem = insideArchive
                ? "Inside an archive, Find matches member names only: clear Text to search here."
                : "Archive search matches member names only. Clear Text or turn Inside archives off.";
            return;
        }

        // Inside an archive the root is the outer archive file and ArchiveRoot narrows the search.
        // Archives is given only for a names-only archive search, while ResultArchives is always
        // set.
        SearchQuery query = new()
        {
            Roots = new[] { insideArchive ? OuterPath(here) : here.Path },
            ArchiveRoot = insideArchive ? here : null,
            Names = mask,
            Text = form.Text.Text.Length == 0 ? null : form.Text.Text,
            MatchCase = form.MatchCase,
            WholeWords = form.WholeWords,
            Regex = form.Regex,
            Recursive = form.Subfolders,
            IncludeHidden = form.Hidden,
            // With text given only regular files can match, so folders are left out of the results.
            IncludeDirectories = form.Text.Text.Length == 0,
            Archives = (insideArchive || form.Archives) && form.Text.Text.Length == 0 ? new ProviderArchiveMembers(_providers) : null,
            ResultArchives = new ProviderArchiveMembers(_providers)
        };
        string? invalid = null;
        // SearchSession has the final word on the query; its message goes to the form's problem
        // line.
        if (!SearchSession.TryValidate(query, ref invalid))
        {
            form.Problem = invalid;
            return;
        }

        // Only real masks are remembered: an empty field or "*" adds no history entry.
        if (form.Names.Text.Length > 0 && form.Names.Text != "*")
        {
            _history.Remember("find-names", form.Names.Text);
        }

        if (form.Text.Text.Length > 0)
        {
            _history.Remember("find-text", form.Text.Text);
        }

        // The previous run is cancelled before _search is replaced. Its later FinishSearch then
        // finds it stale and only disposes its timer.
        StopSearch();
        // Inside an archive the query is named by the path the panel header shows.
        var described = query.Describe(insideArchive ? ShownLocationPath(here) : null);
        // The GUID gives each result set its own id, so repeated Finds never share one.
        ResultSet results = new($"terminal-find-{Guid.NewGuid():N}", "Find", described);
        CancellationTokenSource stop = new();
        SearchRun run = new(DisplayPath(Active), described, new SearchSession(query, results, _io), results, stop)
        {
            TextSearch = query.Text is not null
        };
        _search = run;
        _page = Page.SearchResults;
        // Rows are polled every 150 ms while the search runs, and the first poll comes after 150 ms.
        // The timer posts each poll to the owner: the rows and the redraw it raises belong to it.
        run.Refresh = new Timer(_ => SearchTimerElapsed(run), null, 150, 150);
        // Ended is stamped on the worker as soon as Run returns. FinishSearch stamps it only if it
        // is still 0.
        _ = Task.Factory.StartNew(() =>
        {
            run.Session.Run(stop.Token);
            run.Ended = Environment.TickCount64;
            _owner.TryPost(() => FinishSearch(run), null);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void RefreshSearch(SearchRun run)
    {
        // Ticks from a replaced run, or ticks after disposal, change nothing and ask for no
        // redraw.
        if (_disposed || !ReferenceEquals(_search, run))
        {
            return;
        }

        // Every tick asks for a redraw, rows or not: the stats line and the clock move while no match comes,
        // and the host's own timer redraws only for counted work, which a Find is not.
        UpdateRows(run);
        Changed?.Invoke();
    }

    private static bool UpdateRows(SearchRun run) => UpdateRows(run.Results, ref run.Rows, ref run.RowsRewrites);

    /// <summary>
    /// Rows are copied incrementally. The result set returns the entries after rows.Count together
    /// with a rewrite mark. For example, 5 rows, an unchanged mark and 2 new entries give 7 rows
    /// and true. A mark that differs means earlier entries were rewritten, so the whole list and
    /// the mark are replaced from index 0.
    /// </summary>
    internal static bool UpdateRows(ResultSet results, ref List<(ItemRef Ref, string Path)> rows, ref long rewrites)
    {
        (List<(ItemRef, string)> added, long mark) = results.SnapshotFrom(rows.Count);
        if (mark != rewrites)
        {
            (rows, rewrites) = results.SnapshotFrom(0);
            return true;
        }

        rows.AddRange(added);
        return added.Count > 0;
    }

    private void FinishSearch(SearchRun run)
    {
        // The timer is disposed before the staleness check, so a replaced run's timer stops too.
        run.Refresh?.Dispose();
        run.Refresh = null;
        if (run.Ended == 0)
        {
            run.Ended = Environment.TickCount64;
        }

        if (_disposed || !ReferenceEquals(_search, run))
        {
            return;
        }

        // A final copy picks up matches that arrived after the last 150 ms tick.
        UpdateRows(run);
        Changed?.Invoke();
    }

    private void StopSearch()
    {
        // _search is kept, so the results gathered so far stay listed and F2 can show them again.
        SearchRun? run = _search;
        if (run is null)
        {
            return;
        }

        run.Stop.Cancel();
        run.Refresh?.Dispose();
        run.Refresh = null;
    }

    private void SearchResultsKey(KeyChord key)
    {
        if (_search is not { } run)
        {
            _page = Page.Panels;
            return;
        }

        int count = run.Rows.Count;
        // This is the page step for PageUp and PageDown: screen height less 6 rows, and never
        // below 1.
        int rows = Math.Max(1, _height - 6);

        // C and Ctrl+C only stop a running Find; after it ends they fall through as ordinary keys.
        if (!run.Done && (key == new KeyChord("C", KeyMods.None) || key == new KeyChord("C", KeyMods.Control)))
        {
            StopSearch();
            _status = "Search stopped; the results so far stay listed.";
            return;
        }

        if (key == new KeyChord("Escape", KeyMods.None))
        {
            if (!run.Done)
            {
                StopSearch();
                _status = "Search stopped; Alt+F7 then F2 shows its results.";
            }

            _page = Page.Panels;
            return;
        }

        if (!run.Done && key == new KeyChord("S", KeyMods.None))
        {
            // S asks the session to skip its current folder; the search itself keeps going.
            run.Session.SkipCurrentFolder();
            return;
        }

        if (key == new KeyChord("L", KeyMods.None))
        {
            run.ShowLog = !run.ShowLog;
            run.LogTop = 0;
            return;
        }

        // While the log is shown, navigation keys scroll the log instead of the rows. End first
        // jumps to int.MaxValue, and the clamp turns that into the last full window: 50 log lines
        // with a window of 20 give 30.
        if (run.ShowLog)
        {
            int window = Math.Max(1, _height - 6);
            run.LogTop = key.Key switch
            {
                "Down" => run.LogTop + 1,
                "Up" => run.LogTop - 1,
                "PageDown" => run.LogTop + window,
                "PageUp" => run.LogTop - window,
                "Home" => 0,
                "End" => int.MaxValue,
                _ => run.LogTop
            };
            run.LogTop = Math.Clamp(run.LogTop, 0, Math.Max(0, run.Session.Log.Count - window));
            return;
        }

        if (key == new KeyChord("P", KeyMods.None))
        {
            // A run that is still going cannot be adopted by a panel; it has to finish or be
            // stopped with C first.
            if (!run.Done)
            {
                _searchNotice = "Wait for Find to finish or press C to keep its partial results before opening a panel.";
                return;
            }

            if (!_providers.TryGet("results", out ResourceProvider provider) || provider is not ResultSetProvider results)
            {
                _searchNotice = "The result-set panel provider is unavailable.";
                return;
            }

            // The results provider adopts this run's result set, and the panel then opens the
            // location that holds it.
            results.Adopt(run.Results);
            _page = Page.Panels;
            NavigateActive(ResultSetProvider.LocationOf(run.Results), focusName: null);
            _status = "Find results opened in the panel: " + Many(run.Results.Count, "reference") + (run.Results.IsComplete ? "." : " (partial).") + " Mark local originals; F5 copies or F6 moves to TARGET. F5 review can keep folders.";
            return;
        }

        // F only reopens the form once the run is done; the resolved Find command works at any
        // time.
        if (_keymap.Resolve(key, CommandContext.Panels) == "search.find" || (run.Done && key == new KeyChord("F", KeyMods.None)))
        {
            _page = Page.SearchForm;
            return;
        }

        // Every key that reaches this point clears the previous notice.
        _searchNotice = null;

        switch (key.Key)
        {
            case "Down" when key.Mods == KeyMods.None: run.Index++; break;
            case "Up" when key.Mods == KeyMods.None: run.Index--; break;
            case "PageDown": run.Index += rows; break;
            case "PageUp": run.Index -= rows; break;
            case "Home": run.Index = 0; break;
            case "End": run.Index = count - 1; break;
        }

        // With no rows, End sets -1, and the clamp brings it back to 0; the return below then
        // keeps actions off an empty list.
        run.Index = Math.Clamp(run.Index, 0, Math.Max(0, count - 1));
        if (count == 0)
        {
            return;
        }

        (ItemRef item, _) = run.Rows[run.Index];
        // The actions from here on apply to the selected row.
        if (_keymap.Resolve(key, CommandContext.Panels) == "file.addToWorkingSet" || key == new KeyChord("W", KeyMods.Alt))
        {
            OpenWorkingSets(false, [item]);
            return;
        }

        if (_keymap.Resolve(key, CommandContext.Panels) == "file.copy")
        {
            OpenReferencedTransfer(item, JobKind.Copy, null, found => _searchNotice = found);
            return;
        }

        if (key == new KeyChord("Enter", KeyMods.None))
        {
            // The row and page are captured now, so a delayed approval only navigates if the same
            // row is still selected on the same page.
            int row = run.Index;
            var asNow = PageAsNow();
            GoToResultChecked(
                item,
                () => run.Index == row && asNow(),
                new ProblemLine(() => _searchNotice, line => _searchNotice = line));
            return;
        }

        string? command = _keymap.Resolve(key, CommandContext.Panels);
        if (command is "file.view" or "file.viewAlternate")
        {
            int row = run.Index;
            var asNow = PageAsNow();
            ViewResult(item, command, () => run.Index == row && asNow(),
                new ProblemLine(() => _searchNotice ?? "", line => _searchNotice = line), Page.SearchResults);
        }
    }

    /// <summary>
    /// Each result is checked again: a folder must still be an ordinary directory. An archive
    /// parent that the remote side does not own needs its outer file to still be an ordinary file.
    /// </summary>
    private string? ResultParentProblem(ItemRef item)
    {
        // A result's folder, archive or server can disappear after Find listed it.
        return (item.Parent.IsFileSystem && !TerminalLocalFacts.IsOrdinaryDirectory(item.Parent.Path))
               || (!item.Parent.IsFileSystem
                   && _remote?.Owns(item.Parent) != true
                   && !TerminalLocalFacts.IsOrdinaryFile(OuterPath(item.Parent) ?? ""))
            ? "The result's folder, archive or server is no longer available."
            : null;
    }

    /// <summary>
    /// WhenLocationAllowed gates the parent and uses ResultParentProblem as the availability test.
    /// Only after both does it call GoToResult with pathChecked set, which skips the repeated
    /// checks there.
    /// </summary>
    private void GoToResultChecked(ItemRef item, Func<bool> current, ProblemLine problem)
        => WhenLocationAllowed(
            item.Parent,
            current,
            () => GoToResult(item, pathChecked: true),
            null,
            () => ResultParentProblem(item),
            problem);

    private void GoToResult(ItemRef item, bool freshExactFocus = false, bool pathChecked = false)
    {
        // An unchecked call tests a mounted parent through its outer path and any other parent
        // through the shown location refusal.
        if (!pathChecked && (Mounted(item.Parent) ? Check(OuterPath(item.Parent)) : LocationRefusalShown(item.Parent)) is { } refusal)
        {
            StatusEvidence(refusal);
            return;
        }

        if (!pathChecked && ResultParentProblem(item) is { } gone)
        {
            _status = gone;
            return;
        }

        StatusEvidence("Found " + TerminalText.PathEvidence(ResultPath(item)));
        // The panel already shows this folder, so it is reloaded so that its listing can include
        // the result.
        // The listing focuses the result once it has loaded; FocusItem below only reaches a
        // listing that is already there.
        if (freshExactFocus && Active.Location == item.Parent)
        {
            Active.Load(item.Parent, preferFileName: item.Name);
        }
        else
        {
            NavigateActive(item.Parent, focusName: item.Name);
        }

        Active.FocusItem(item);
        _page = Page.Panels;
    }

    /// <summary>
    /// The path is built from the provider's display path, so archive and remote results read the
    /// same way the panels show them.
    /// </summary>
    private string ResultPath(ItemRef item)
        => Path.Join(_providers.For(item.Parent).GetDisplayPath(item.Parent), item.Name);

    /// <summary>
    /// The form is laid out in fixed rows: the title at 0, Look in at 2, the text fields at 4 and
    /// 5, and the toggles from 7. Help text follows, the problem line sits at height - 2 and the
    /// key hints at height - 1.
    /// </summary>
    private void DrawSearchForm(TerminalFrame frame)
    {
        SearchForm form = _searchForm;
        frame.Put(0, 0, "=^.^=  FIND FILES", true, null, FrameTone.Accent);
        bool archive = InArchive(Active);
        string place = DisplayPath(Active);
        // TailCell keeps the end of the path, in at least 10 cells.
        frame.Put(2, 0, "Look in  " + TerminalText.TailCell(TerminalText.PathEvidence(place), Math.Max(10, _width - 9)), false, null, FrameTone.Target);

        string[] labels = ["Names  ", "Text   "];
        TerminalTextField[] fields = [form.Names, form.Text];
        for (int field = 0; field < 2; field++)
        {
            bool focused = form.Field == field;
            FrameTone tone = focused ? FrameTone.Target : FrameTone.Normal;
            string label = (focused ? ">" : " ") + " " + labels[field] + " ";
            if (focused)
            {
                // The cursor goes to the row of the focused text field.
                frame.Focus = (0, 4 + field);
            }

            frame.Put(4 + field, 0, TerminalText.PadCell(label, _width), focused, null, tone);
            PutFormField(frame, 4 + field, TerminalText.Width(label), _width - TerminalText.Width(label) - 1, fields[field], focused, tone);
        }

        bool[] toggles = [form.Subfolders, form.Hidden, form.MatchCase, form.WholeWords, form.Regex, form.Archives];
        for (int index = 0; index < toggles.Length; index++)
        {
            bool focused = form.Field == 2 + index;
            // Inside an archive the last toggle gets its own label and always shows [x], whatever
            // form.Archives holds.
            string label = archive && index == 5 ? "Current archive folder (already inside)" : SearchToggleLabels[index];
            frame.Put(7 + index, 0, $"{(focused ? ">" : " ")} [{(archive && index == 5 || toggles[index] ? "x" : " ")}] {label}", focused, null, focused ? FrameTone.Target : FrameTone.Normal);
        }

        // With six toggles the help starts at row 14, after one blank row.
        int row = 7 + toggles.Length + 1;
        // When two rows or fewer are left above the problem line, a short two-line hint is drawn.
        // Otherwise the full help is word-wrapped and cut off at height - 2.
        if (_height - 2 - row <= 2)
        {
            frame.Put(row++, 0, "Names: *.log;*.txt  | excludes  /regex/ allowed", false, null, FrameTone.Muted);
            if (row < _height - 2)
            {
                frame.Put(row, 0, "Text empty: names only. Links closed; archives by name.", false, null, FrameTone.Muted);
            }
        }
        else
        {
            foreach (string line in TerminalText.WordWrap(
                         "Names take masks: *.log;*.txt, | starts exclusions, /regex/. Empty text finds by name. Archive search reads member names, not contents. Links are never followed. Text search reads each regular file in bounded chunks. Ctrl+P and Ctrl+N recall what each field was given before.",
                         Math.Max(20, _width - 1)))
            {
                if (row < _height - 2)
                {
                    frame.Put(row++, 0, line, false, null, FrameTone.Muted);
                }
            }
        }

        if (form.Problem is { } problem)
        {
            // The problem line always has the row just above the key hints.
            frame.Put(_height - 2, 0, TerminalText.Evidence(problem), false, null, FrameTone.Warning);
        }

        // Three hint lines, from fullest to shortest, are handed to FitKeys with the screen width.
        // F2 is mentioned only when an earlier run exists.
        frame.Put(
            _height - 1,
            0,
            FitKeys(_width,
                ["Enter Find  Up/Down Field  Ctrl+P/N History  Space Toggle  Ctrl+U Clear" + (_search is not null ? "  F2 Last results" : "") + "  Esc Back",
                 "Enter Find  Up/Down Field  Space Toggle  Ctrl+U Clear" + (_search is not null ? "  F2 Last results" : "") + "  Esc Back",
                 "Enter Find Up/Down Field Space Toggle" + (_search is not null ? " F2 Results" : "") + " Esc Back"]),
            false,
            null,
            FrameTone.Accent);
    }
}
