/*
 * Nested helper classes that hold the captured state of one request, such as a search click, a
 * folder-tree compare, a viewer prompt, an inspection, a bulk rename or an archive-add review, and
 * expose methods that the session hands out as delegates. Work that can run off the owner loop,
 * such as inspection, rename preparation and tree-compare progress, delivers its result through
 * the session's `_owner.Post` or `TryPost`. Before a posted result touches the session, it is
 * checked against the session's current state: `_disposed` and the identity of the current run,
 * viewer, form or screen. Results from a cancelled or replaced request are dropped this way
 * instead of overwriting newer state.
 */
using System.Globalization;
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Inspect;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private sealed partial class SearchClick
    {
        internal bool IsCurrent()
        {
            // True only while asNow holds, search.session._search is still the same object as search.run,
            // and the run's index still equals clicked.
            return asNow()
                && (object)search.session._search == (object)search.run
                && search.run.Index == clicked;
        }
    }

    /// <summary>
    /// Pairs a search run with its session; `DispatchEnter` replays a plain Enter through the
    /// normal page-key path, so Enter on a search takes the same route as a typed key.
    /// </summary>
    private sealed class SearchEnter
    {
        public LocalTerminalSession.SearchRun run;
        public LocalTerminalSession session;
        public Action dispatchEnter;
        public SearchEnter()
        {
        }

        internal void DispatchEnter()
        {
            // The null text argument means the chord carries no typed characters, only the key
            // itself.
            session.DispatchPageKey(new KeyChord("Enter", KeyMods.None), null);
        }
    }

    private sealed partial class SearchClick
    {
        public int clicked;
        public LocalTerminalSession.SearchEnter search;
        /// <summary>
        /// The default delegate returns true, so unless it is replaced, only the two identity
        /// checks in `IsCurrent` decide.
        /// </summary>
        public Func<bool> asNow = () => true;
        public SearchClick()
        {
        }

        internal void Select()
        {
            // Moves the run's selection to the clicked row. Clearing `_searchNotice` stops the
            // previous search message from showing over the new selection.
            search.run.Index = clicked;
            search.session._searchNotice = null;
        }
    }

    /// <summary>
    /// Captures the inputs of one folder-tree comparison. `ReportFolder` writes session counters
    /// with `Volatile` and `Interlocked`, so it can be called from the comparing thread while the
    /// owner loop reads them.
    /// </summary>
    private sealed class TreeCompareRun
    {
        public IFileSystemOperations files;
        public Location left;
        public Location right;
        public LocalTerminalSession session;
        public CompareCriteria criteria;
        public TimeSpan tolerance;
        public CancellationTokenSource stop;
        public Action showProgress;
        public Action<string> reportFolder;
        public TreeCompareRun()
        {
        }

        internal void ReportFolder(string folder)
        {
            // Publishes the latest folder name and bumps the folder count on every call. Only the
            // repaint below is throttled.
            Volatile.Write(ref session._treeCompareFolder, folder);
            Interlocked.Increment(ref session._treeCompareFolders);
            long v = Environment.TickCount64;
            // Repaints at most about every 250 ms. Example: last shown at 1000 ms, a call at 1200
            // ms sees 200 and posts nothing; a call at 1260 ms sees 260, stores 1260 and posts.
            if (v - Interlocked.Read(in session._treeCompareShownAt) >= 250L)
            {
                Interlocked.Exchange(ref session._treeCompareShownAt, v);
                // The progress delegate is created once and cached in `showProgress`, so later
                // posts reuse the same instance.
                session._owner.TryPost(showProgress ?? (showProgress = ShowProgress));
            }
        }

        internal void ShowProgress()
        {
            // Repaints only while this run's token source is still the session's current
            // tree-compare source, so a cancelled or replaced compare stops driving redraws.
            if (!session._disposed && (object)session._treeCompareStop == (object)stop)
            {
                session.Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Carries the outcome of a finished compare: the result, any overlap text and any error.
    /// `Finish` passes them on together with the run's own `stop` and both locations, so the
    /// session can tell which run they belong to.
    /// </summary>
    private sealed class TreeCompareFinish
    {
        public TreeCompareResult result;
        public string overlap;
        public string error;
        public LocalTerminalSession.TreeCompareRun run;
        public TreeCompareFinish()
        {
        }

        internal void Finish()
        {
            run.session.FinishTreeCompare(run.stop, result, run.left, run.right, overlap, error);
        }
    }

    private sealed class TreeComparePaths
    {
        public string leftFinal;
        public string rightFinal;
        public LocalTerminalSession.TreeCompareFinish finish;
        public TreeComparePaths()
        {
        }

        /// <summary>
        /// A path equal to the left location's path (ordinal string equality) maps to `leftFinal`.
        /// Every other path, including one that matches neither side, maps to `rightFinal`.
        /// </summary>
        internal string FinalPathOf(string path) => path == finish.run.left.Path ? leftFinal : rightFinal;
    }

    private sealed class ViMoveFilter
    {
        public LocalTerminalSession.ViActs acts;
        public ViMoveFilter()
        {
        }

        /// <summary>
        /// Up, Down, PageUp and PageDown need `Lines`; Left and Right need `Sides` or `Folders`;
        /// Top and Bottom need `Ends`; any other move falls back to `HalfPages`.
        /// </summary>
        internal bool Allows(TerminalMove move) => move switch
        {
            TerminalMove.Up or TerminalMove.Down or TerminalMove.PageUp or TerminalMove.PageDown => this.acts.HasFlag(LocalTerminalSession.ViActs.Lines),
            TerminalMove.Left or TerminalMove.Right => (this.acts & (LocalTerminalSession.ViActs.Sides | LocalTerminalSession.ViActs.Folders)) != 0,
            TerminalMove.Top or TerminalMove.Bottom => this.acts.HasFlag(LocalTerminalSession.ViActs.Ends),
            _ => this.acts.HasFlag(LocalTerminalSession.ViActs.HalfPages)
        };
    }

    private sealed class ViewerPrompt
    {
        public LocalTerminalSession session;
        public TerminalContentViewer viewer;
        public ViewerPrompt()
        {
        }

        /// <summary>
        /// Builds an action labelled by `keyText` and `title` whose shown key is the first chord.
        /// Invoking it replays every chord in order. `keys` must hold at least one entry, or the
        /// indexing throws.
        /// </summary>
        internal LocalTerminalSession.PanelAction KeyAction(string keyText, string title, params (KeyChord Key, string Body)[] keys)
        {
            LocalTerminalSession.KeySequence sequence = new LocalTerminalSession.KeySequence();
            sequence.owner = this;
            sequence.keys = keys;
            return new LocalTerminalSession.PanelAction(keyText, title, sequence.keys[0].Item1, sequence.Dispatch);
        }

        internal void OpenGoTo()
        {
            // Resets the shared input field to empty before switching pages, so the go-to prompt
            // starts blank. This prompt passes 64 where the search prompts pass 256.
            session._field.Set("", 64, 0, 0);
            session._page = LocalTerminalSession.Page.ViewerGoTo;
        }

        internal void OpenSearchForward()
        {
            // The direction flag is set before the page changes, so the search prompt reads the
            // direction for this opening.
            session._viewerPromptBackward = false;
            session._field.Set("", 256, 0, 0);
            session._page = LocalTerminalSession.Page.ViewerSearch;
        }

        internal void OpenSearchBackward()
        {
            session._viewerPromptBackward = true;
            session._field.Set("", 256, 0, 0);
            session._page = LocalTerminalSession.Page.ViewerSearch;
        }

        /// <summary>
        /// Parses the typed text with the viewer's hex mode. Returns null when the text does not
        /// parse or the session has since switched to another viewer. Otherwise the label reads,
        /// for offset 31, "Go to byte 0x1F" in hex mode or "Go to line" followed by the count text.
        /// </summary>
        internal LocalTerminalSession.PanelAction GoToAction(string typed)
        {
            LocalTerminalSession.ViewerJump jump = new LocalTerminalSession.ViewerJump();
            jump.owner = this;
            (long, bool)? tgt = LocalTerminalSession.ViewerTarget(typed, viewer.Hex);

            if (tgt is (long offset, bool hex)
                && (object)session._viewer == viewer)
            {
                // Stores the whole (offset, hex) pair, so `Go` later passes both to
                // `GoToViewerTarget` unchanged.
                jump.target = tgt.GetValueOrDefault();
                return new LocalTerminalSession.PanelAction(
                    "Enter",
                    hex ? "Go to byte 0x" + offset.ToString("X") : "Go to line " + LocalTerminalSession.UiCount(offset),
                    LocalTerminalSession.Plain("Enter"),
                    jump.Go);
            }
            return null;
        }
    }

    private sealed class KeySequence
    {
        public ValueTuple<KeyChord, string>[] keys;
        public LocalTerminalSession.ViewerPrompt owner;
        public KeySequence()
        {
        }

        /// <summary>
        /// Sends each chord with its text through `DispatchPageKey` in array order. Each key
        /// therefore sees the page state left by the one before it.
        /// </summary>
        internal void Dispatch()
        {
            ValueTuple<KeyChord, string>[] array = this.keys;
            for (int i = 0; i < array.Length; i++)
            {
                ValueTuple<KeyChord, string> entry = array[i];
                KeyChord key = entry.Item1;
                string text = entry.Item2;
                owner.session.DispatchPageKey(key, text);
            }
        }
    }

    private sealed class ViewerJump
    {
        public ValueTuple<long, bool> target;
        public LocalTerminalSession.ViewerPrompt owner;
        public ViewerJump()
        {
        }

        internal void Go()
        {
            owner.session.GoToViewerTarget(owner.viewer, target);
        }
    }

    private sealed class ViewerInspection
    {
        public TerminalContentViewer viewer;
        public CancellationTokenSource stop;
        public LocalTerminalSession session;
        public int inspectGeneration;
        public int viewerGeneration;
        public ViewerInspection()
        {
        }

        /// <summary>
        /// Runs the viewer's inspection, caps the report, then posts the outcome to the owner loop.
        /// A cancellation is swallowed only when this run's own token was cancelled. Any other
        /// exception except `OutOfMemoryException` becomes the problem text, and the lines stay
        /// null.
        /// </summary>
        internal void Inspect()
        {
            InspectionLine[] lines = null;
            string problem = null;
            try
            {
                CultureInfo culture = CultureInfo.CurrentCulture;
                try
                {
                    // `CurrentCulture` is per thread. It is switched to invariant for the report
                    // and restored in `finally` even when `Inspect` throws, so the thread's
                    // culture is not left changed.
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    InspectionReport report = viewer.Inspect(stop.Token);
                    // A null report yields no lines and the `NoStaticFacts` message instead.
                    if (report == null) problem = LocalTerminalSession.NoStaticFacts;
                    else
                    {
                        IReadOnlyList<InspectionLine> all = report.ToLines();
                        lines = all.Take(256).ToArray();
                        if (all.Count > lines.Length)
                        {
                            InspectionLine[] final = lines;
                            int index = 0;
                            // Example: 300 report lines keep the first 256, and the array grows to
                            // 257 so the truncation marker fills the last slot.
                            InspectionLine[] result = new InspectionLine[1 + final.Length];
                            final.AsSpan().CopyTo(result.AsSpan(index, final.Length));
                            index += final.Length;
                            result[index] = new InspectionLine("More report lines omitted from this terminal view.", InspectionLineKind.Truncation, -1);
                            lines = result;
                        }
                    }
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { problem = TerminalText.Reason(ex); }

            // The posted callback disposes `stop` in its `finally` whether or not it publishes.
            // When `TryPost` returns false, `stop` is disposed here instead.
            if (!session._owner.TryPost(() =>
            {
                try
                {
                    // Drops the result if the session is disposed, inspect mode is off, the viewer
                    // changed, or either generation counter moved since this run started.
                    if (session._disposed || !session._viewerInspectMode || (object)session._viewer != viewer
                        || inspectGeneration != session._viewerInspectGeneration
                        || viewerGeneration != session._viewerGeneration)
                    {
                        return;
                    }

                    session._viewerInspectLines = lines;
                    session._viewerInspectProblem = problem;
                    session._viewerInspectBusy = false;
                    // Clears the session's token only when it still belongs to this run, so a
                    // newer inspection's token is not lost.
                    if ((object)session._viewerInspectStop == (object)stop) session._viewerInspectStop = null;
                    session.Changed?.Invoke();
                }
                finally
                {
                    stop.Dispose();
                }
            },
            stop.Dispose))
            {
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds a computed inspection result and publishes it with the same staleness checks, field
    /// updates and final `stop.Dispose` as the callback posted inside `Inspect`.
    /// </summary>
    private sealed class InspectionPost
    {
        public InspectionLine[] lines;
        public string problem;
        public LocalTerminalSession.ViewerInspection inspection;
        public InspectionPost()
        {
        }

        internal void Publish()
        {
            try
            {
                if (inspection.session._disposed || !inspection.session._viewerInspectMode
                    || (object)inspection.session._viewer != inspection.viewer
                    || inspection.inspectGeneration != inspection.session._viewerInspectGeneration
                    || inspection.viewerGeneration != inspection.session._viewerGeneration)
                {
                    return;
                }

                inspection.session._viewerInspectLines = lines;
                inspection.session._viewerInspectProblem = problem;
                inspection.session._viewerInspectBusy = false;
                if ((object)inspection.session._viewerInspectStop == (object)inspection.stop) inspection.session._viewerInspectStop = null;
                inspection.session.Changed?.Invoke();
            }
            finally
            {
                inspection.stop.Dispose();
            }
        }
    }

    private sealed class IdentityLookup
    {
        public IFileSystemOperations files;
        public IdentityLookup()
        {
        }

        /// <summary>
        /// Resolves the final path first and falls back to the given path when `GetFinalPath`
        /// returns null. The identity is then read from the resolved target.
        /// </summary>
        internal string IdentityOf(string path) => files.GetFileIdentity(files.GetFinalPath(path) ?? path);
    }

    private sealed class RemoteSetCheck
    {
        public LocalTerminalSession session;
        public Location parent;
        public bool differentFolders;
        public ItemRef[] references;
        public JobKind kind;
        public Location resultOrigin;
        public int visible;
        public RemoteSetCheck()
        {
        }

        /// <summary>
        /// The `!= true` comparison treats a missing `_remote` as not remote as well as a `_remote`
        /// that does not own the parent.
        /// </summary>
        internal bool NotRemote(ItemRef item) => session._remote?.Owns(item.Parent) != true;
        internal bool OtherSession(ItemRef item) => item.Parent.Session != parent.Session;
        internal bool OtherFolder(ItemRef item) => item.Parent != parent;
        /// <summary>
        /// Before opening a remote transfer, the active panel must show `parent`, be complete, not
        /// be refreshing, and have no issues and no marks. When the set came from a single folder,
        /// each collected item is also rechecked against the current rows.
        /// </summary>
        internal void Review()
        {
            if (session.Active.Location != parent || session.Active.State != ListingState.Complete
                || session.Active.IsRefreshing || session.Active.Issues.Count != 0 || session.Active.MarkedCount != 0)
            {
                session._status = "The original server folder is incomplete or has marks. Refresh or unmark it, then review the set again.";
                return;
            }
            if (!differentFolders)
            {
                // Keys the collected items by name with ordinal comparison. Two references with
                // the same name would make `ToDictionary` throw.
                Dictionary<string, ItemRef> collected = references.ToDictionary(static item => item.Name, StringComparer.Ordinal);
                HashSet<string> matched = new(StringComparer.Ordinal);
                // Stops scanning rows as soon as every collected name has matched.
                for (int row = 0; row < session.Active.Store.Count && matched.Count < references.Length; row++)
                {
                    EntryData entry = session.Active.Store[row];
                    if (!collected.TryGetValue(entry.Name, out ItemRef original)) continue;
                    ItemRef collectedItem = session.Active.Provider.GetItemRef(parent, ref entry);
                    // A negative original `Size` skips the size check, and a zero `Modified` skips
                    // the time check. A row that is now a symlink counts as changed.
                    if (!collectedItem.Equals(original) || original.Size >= 0 && collectedItem.Size != original.Size
                        || original.Modified != 0 && collectedItem.Modified != original.Modified
                        || (collectedItem.Flags & EntryFlags.Symlink) != 0)
                    {
                        session._status = "A collected original changed on the server. Review the set again.";
                        return;
                    }
                    matched.Add(original.Name);
                }
                // Example: 3 references with only 2 matching rows means one original is gone, so
                // the transfer is refused.
                if (matched.Count != references.Length)
                {
                    session._status = "A collected original disappeared from the server. Review the set again.";
                    return;
                }
            }
            // For a set drawn from different folders, only the panel-state check above applies
            // before opening.
            session.OpenRemoteTransfer(kind, resultOrigin, references, visible);
        }
    }

    private sealed class RemoteReferenceCheck
    {
        public LocalTerminalSession session;
        public ItemRef reference;
        public bool server;
        public JobKind kind;
        public Location resultOrigin;
        public RemoteReferenceCheck()
        {
        }

        /// <summary>
        /// Checks run in this order: the listing is complete and focused on the item's folder, the
        /// focused item still equals the reference, its size and time are unchanged (where known),
        /// and the panel has no marks. The first failing check sets a status message and stops.
        /// </summary>
        internal void Review()
        {
            EntryData entry = default;
            if (session.Active.Location != reference.Parent || session.Active.State != ListingState.Complete
                || session.Active.IsRefreshing || !session.Active.TryGetFocused(out entry))
            {
                session._status = "The referenced original is not in a complete listing. Review it in the panel again.";
                return;
            }
            ItemRef current = session.Active.Provider?.GetItemRef(reference.Parent, ref entry);
            if (current == null || !current.Equals(reference))
            {
                session._status = "The referenced item is missing or changed type. Review the current panel again.";
                return;
            }
            if (reference.Size >= 0 && current.Size != reference.Size || reference.Modified != 0 && current.Modified != reference.Modified)
            {
                session._status = "The original changed since it was collected. Review its fresh panel row again.";
                return;
            }
            if (session.Active.MarkedCount != 0)
            {
                session._status = "The source panel has marks. Unmark them before reviewing this one reference.";
                return;
            }
            // On a server, the result origin is passed only for `Extract`. Otherwise the local
            // review opens for the focused item.
            if (server) session.OpenRemoteTransfer(kind, kind == JobKind.Extract ? resultOrigin : null, null, 0);
            else session.OpenReview(false, null, kind, false);
        }
    }

    private sealed class ArchiveMemberOpen
    {
        public LocalTerminalSession session;
        public ResourceProvider provider;
        public ItemRef item;
        public bool hex;
        public Func<IHeldContentSource> openMember;
        public ArchiveMemberOpen()
        {
        }

        internal void Open()
        {
            // The `OpenMember` delegate is created once and cached, so repeated opens pass the
            // same instance.
            session.OpenViewerWith(openMember ??= OpenMember, hex, LocalTerminalSession.Page.Panels,
                "Reading the member from its archive…", "Read-only archive member");
        }

        internal IHeldContentSource OpenMember()
        {
            // A null content source becomes an `IOException`, so the viewer reports a read failure
            // instead of opening empty.
            IContentSource source = provider.OpenContent(item)
                ?? throw new IOException("This member cannot be read from its archive.");
            return new LocalTerminalSession.ArchiveMemberContent(source);
        }
    }

    private sealed class RenamePrepare
    {
        public LocalTerminalSession.RenameForm form;
        public RenameRules rules;
        public IFileSystemOperations files;
        public LocalTerminalSession session;
        public IReadOnlyList<RenamePreview> rows;
        public int changes;
        public Func<RenamePreview, int, bool> nameChanged;
        public Action<Job> recordOrigin;
        public RenamePrepare()
        {
        }

        /// <summary>
        /// Plans the rename, marks targets that already exist, and captures a path review for every
        /// changing row. It then posts `Submit` to the owner loop. I/O, access and argument
        /// failures are stored as the error and still reach `Submit`.
        /// </summary>
        internal void Prepare()
        {
            LocalTerminalSession.RenameSubmit submit = new LocalTerminalSession.RenameSubmit();
            submit.prepare = this;
            submit.reviews = null;
            submit.latest = null;
            submit.error = null;
            try
            {
                BulkRenamePreparation plan = BulkRenamePlanner.Prepare(form.Items, rules);
                HashSet<int> existing = new HashSet<int>();
                foreach (RenameExistenceCandidate candidate in plan.Candidates)
                    if (files.TryGetInfo(candidate.TargetPath) != null) existing.Add(candidate.Index);

                submit.latest = plan.WithExistingTargets(existing);

                submit.reviews = new Dictionary<ItemRef, SourcePathReview>();
                // Only rows whose name actually changes are checked and reviewed. Unchanged rows
                // need no source snapshot.
                foreach (RenamePreview row in submit.latest.Where(static row => row.Changes))
                {
                    const string METADATA_CHANGED = "changed after it was listed. Refresh the panel and rename again.";
                    string path = row.Item.FileSystemPath ?? throw new IOException("A renamed item is not on disk.");
                    // A non-null refusal text from the session's path rules aborts the whole
                    // preparation with that text.
                    string skipped = session._paths.Refusal(path);
                    if (skipped != null) throw new IOException(skipped);
                    submit.reviews[row.Item] = SourcePathReview.Capture(path, files)
                        ?? throw new IOException(row.OldName + " no longer exists.");
                    if (!SourcePathReview.MatchesSelectionMetadata(row.Item, files))
                        throw new IOException(row.OldName + " " + METADATA_CHANGED);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                submit.error = ex.Message;
            }

            // Posting moves form and session updates onto the owner loop rather than the thread
            // that prepared the plan.
            session._owner.Post(submit.Submit);
        }

        /// <summary>
        /// Compares the fresh row with the previewed row at the same index.
        /// </summary>
        internal bool NameChanged(RenamePreview row, int i) => row.NewName != rows[i].NewName;

        internal void RecordOrigin(Job job) => session._origins.TryAdd(job, (form.Listing, form.Location, form.MarkRevision));
    }

    private sealed class RenameSubmit
    {
        public string error;
        public IReadOnlyList<RenamePreview> latest;
        public Dictionary<ItemRef, SourcePathReview> reviews;
        public LocalTerminalSession.RenamePrepare prepare;
        public RenameSubmit()
        {
        }

        internal void Submit()
        {
            // Ignores the result when the session is disposed or a different rename form has
            // replaced this one.
            if (prepare.session._disposed || prepare.session._rename != prepare.form) return;
            prepare.form.Submitting = false;
            if (error != null) { prepare.form.Problem = error; return; }

            // The fresh plan must match what the user previewed: the same row count, no row
            // problems and identical new names. Otherwise the fresh rows are shown with a message,
            // and nothing is submitted.
            if (latest.Count != prepare.rows.Count || latest.Any(static row => row.Problem != null)
                || latest.Where((row, i) => row.NewName != prepare.rows[i].NewName).Any())
            {
                prepare.form.Rows = latest;
                prepare.form.Problem = "The names changed on disk since the preview; review the current preview.";
                prepare.session.Changed?.Invoke();
                return;
            }

            // Admission is held across the exit and foreground checks and the job submission, so
            // those checks and the submission happen as one step.
            lock (prepare.session._admission)
            {
                // When the session is exiting or has lost the foreground, this returns without
                // submitting and without raising `Changed`.
                if (prepare.session._exitWhenIdle || prepare.session._foregroundLost) return;
                try
                {
                    // The registration callback records the listing, location and mark revision
                    // for the new job.
                    Job job = prepare.session._jobs.SubmitWithRegistration(
                        new JobRequest
                        {
                            Kind = JobKind.BulkRename,
                            Sources = prepare.form.Items,
                            NewNames = latest.Select(static row => row.NewName).ToList(),
                            ExpectedSources = reviews,
                            Description = "Rename " + LocalTerminalSession.Many(prepare.changes, "item") + " in " + Path.GetFileName(Path.TrimEndingDirectorySeparator(prepare.form.Location.Path))
                        },
                        job => prepare.session._origins.TryAdd(job, (prepare.form.Listing, prepare.form.Location, prepare.form.MarkRevision)));
                    prepare.session._status = job.ShortId + " renames " + LocalTerminalSession.Many(prepare.changes, "item") + " - F12 shows it; Ctrl+Z reviews an Undo.";
                    prepare.session._rename = null;
                    prepare.session.ClosePage(LocalTerminalSession.Page.BulkRename, LocalTerminalSession.Page.Panels);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    prepare.form.Problem = ex.Message;
                }
            }

            prepare.session.Changed?.Invoke();
        }
    }

    private sealed class HashRefreshEnd
    {
        public LocalTerminalSession.HashRun run;
        public LocalTerminalSession session;
        public HashRefreshEnd()
        {
        }

        /// <summary>
        /// Disposes and clears the run's refresh. A repaint is requested only while this run is
        /// still the session's current hash run.
        /// </summary>
        internal void Finished()
        {
            run.Refresh?.Dispose();
            run.Refresh = null;
            if (!session._disposed && (object)session._hashes == (object)run) session.Changed?.Invoke();
        }
    }

    private sealed class ChecksumRows
    {
        public int room;
        public ValueTuple<IReadOnlyDictionary<ChecksumKind, string>, string>[] states;
        public ChecksumRows()
        {
        }

        /// <summary>
        /// Ceiling division with a minimum of one row. Example: room 30 and length 64 give
        /// (64+29)/30 = 3; an empty value gives 0, raised to 1. `room` must be positive.
        /// </summary>
        internal int RowsFor(string value) => Math.Max(1, (value.Length + room - 1) / room);
        /// <summary>
        /// A row has sums only when it carries no error text and its dictionary is present.
        /// </summary>
        internal bool HasSums(int i) => states[i].Item2 == null && states[i].Item1 != null;
    }

    private sealed class ChecksumRow
    {
        public int row;
        public LocalTerminalSession.ChecksumRows layout;
        public ChecksumRow()
        {
        }

        /// <summary>
        /// Indexes the row's dictionary directly, so a kind missing from that row throws.
        /// </summary>
        internal int RowsForKind(ChecksumKind kind) => layout.RowsFor(layout.states[row].Item1[kind]);
    }

    private sealed class ManifestVerify
    {
        public LocalTerminalSession session;
        public ItemRef item;
        public string name;
        public ManifestVerify()
        {
        }

        internal void Verify()
        {
            session.SubmitManifestVerify(item, name);
        }
    }

    private sealed class ActiveTarget
    {
        public ListingModel target;
        public LocalTerminalSession session;
        public Location targetLocation;
        public ActiveTarget()
        {
        }

        /// <summary>
        /// The target is active only when both the model object and its location still match.
        /// </summary>
        internal bool IsActive() => (object)target == (object)session.Active && target.Location == targetLocation;
    }

    private sealed class ArchiveAddReview
    {
        public LocalTerminalSession session;
        public LocalTerminalSession.ArchiveAddScreen screen;
        public ArchiveJobPassword password;
        public bool triedPassword;
        public ArchiveAddReview()
        {
        }

        /// <summary>
        /// Waits synchronously for the archive review. A standalone archive is replaced only when
        /// exactly one item is effective. Otherwise, zero items gives no plan and more items are
        /// added with the screen's conflict and move settings. If planning throws, the review is
        /// disposed before the exception continues.
        /// </summary>
        internal ValueTuple<ArchiveMemberHost.Review, ArchivePlan> PrepareReview(CancellationToken ct)
        {
            ArchiveMemberHost.Review review = new ArchiveMemberHost(session._jobs, session._zip, session._archives)
                .ReviewAsync(screen.Destination, password, ct).GetAwaiter().GetResult();
            try
            {
                ArchivePlan plan = screen.Standalone
                    ? (screen.EffectiveCount == 1
                        ? review.ReplaceStandalone(screen.Roots, 1, session._jobs.FileOperations, ct)
                        : null)
                    : (screen.EffectiveCount == 0
                        ? null
                        : review.Add(screen.Roots, screen.EffectiveCount, screen.Destination.Path, screen.Conflicts, session._jobs.FileOperations, screen.MoveSources, ct));
                return new ValueTuple<ArchiveMemberHost.Review, ArchivePlan>(review, plan);
            }
            catch
            {
                review.Dispose();
                throw;
            }
        }

        internal void AskPassword()
        {
            session.ShowArchiveAddPassword(screen, triedPassword);
        }
    }

    private sealed class ArchiveAddReady
    {
        public ValueTuple<ArchiveMemberHost.Review, ArchivePlan> prepared;
        public LocalTerminalSession.ArchiveAddReview request;
        public ArchiveAddReady()
        {
        }

        internal void Publish()
        {
            // When the screen is no longer current, the prepared review is disposed instead of
            // being attached to the screen.
            if (!request.session.ArchiveAddCurrent(request.screen)) { prepared.Item1.Dispose(); return; }
            request.screen.Review = prepared.Item1;
            request.screen.Plan = prepared.Item2;
            request.screen.Stage = LocalTerminalSession.ArchiveAddStage.Ready;
            request.screen.Problem = LocalTerminalSession.ArchiveAddReviewMessage(request.screen, prepared.Item2, false);
            request.session.Changed?.Invoke();
        }
    }

    private sealed class ArchiveAddFailure
    {
        public Exception error;
        public LocalTerminalSession.ArchiveAddReview request;
        public ArchiveAddFailure()
        {
        }

        internal void Fail()
        {
            // A failure is shown only on the screen that requested the review. Failures for
            // replaced screens are dropped.
            if (request.session.ArchiveAddCurrent(request.screen))
            {
                request.screen.Stage = LocalTerminalSession.ArchiveAddStage.Failed;
                request.screen.Problem = "Cannot review archive addition: " + LocalTerminalSession.ArchiveEditError(error);
                request.session.Changed?.Invoke();
            }
        }
    }

    private sealed partial class ArchiveAddSubmit
    {
        /// <summary>
        /// Holds the screen, the prepared review, the count and the conflict policy of one archive
        /// addition, together with its session.
        /// </summary>
        public LocalTerminalSession.ArchiveAddScreen screen;
        public ArchiveMemberHost.Review review;
        public int count;
        public LocalTerminalSession session;
        public ArchiveAddConflictPolicy conflicts;
        public ArchiveAddSubmit()
        {
        }
    }

}
