/*
 * Holds the small request and result objects behind the session's background work: path checks,
 * name completion, archive folder review and submission, disk and image scans, archive reads and
 * remote edit preparation. Most follow one pattern: a request object carries its inputs in fields,
 * its work method computes a result, and a result object's method is posted to the window's thread
 * through `_owner.TryPost`. The posted method first checks that the session is not disposed and
 * that the screen, view or panel it answers is still the current one. When the answer is stale or
 * cannot be posted, any held disk source or archive review is disposed or released instead of
 * shown.
 */
using System.IO;
using System.Security;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Edits;
using LanteZo.Recovery;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>Waits out one lane's answer and hands it, or its problem,
    /// to the window's thread.</summary>
    private sealed partial class LaneCheck<T>
    {
        /// <summary>
        /// Posts exactly one answer to the window's thread on every path. A timeout counts only
        /// when `deadline` itself was cancelled. Any other `OperationCanceledException` falls into
        /// the general catch below and is reported as a check failure.
        /// </summary>
        internal async Task AwaitAnswerAsync()
        {
            // Stays default when the task fails, so the posted callback then receives a non-null
            // `problem` alongside a meaningless answer.
            T answer = default!;
            LaneProblem? problem = null;
            try
            {
                answer = await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                problem = DidNotAnswer(path);
                // Sampled at the moment of the timeout. Work that started but has not finished is
                // treated as hung; work that already finished leads to neither `LaneHung` nor
                // `LaneFree`.
                bool holding = Volatile.Read(ref started) == 1 && Volatile.Read(ref finished) == 0;
                session._owner.TryPost(() =>
                {
                    if (holding)
                    {
                        session.LaneHung(lane, token, path);
                        return;
                    }
                    // Read again on the window's thread because the lane may have started its work
                    // between the timeout and this post. It is freed only if it still has not
                    // started.
                    if (Volatile.Read(ref started) == 0)
                        session.LaneFree(lane, token);
                }, null);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Builds two texts: the first wraps the path and reason as evidence, the second is
                // plain wording with the same reason.
                string reason = TerminalText.Reason(e);
                problem = new LaneProblem(
                    TerminalText.PathEvidence(path) + " could not be checked: " + TerminalText.Evidence(reason),
                    "The folder could not be checked: " + reason);
            }
            finally
            {
                // Disposed on every path and before the answer is posted, so the callback never
                // sees a live deadline.
                deadline.Dispose();
            }
            // Runs after a timeout as well, so a hung lane gets both the hang notice above and
            // this answer.
            session._owner.TryPost(() =>
            {
                if (!session._disposed)
                    answered(answer, problem);
            }, null);
        }
    }

    /// <summary>One path check: its "checking" line, its refusal and the
    /// action it guards.</summary>
    private sealed class PathCheck
    {
        public Action? settled;
        /// <summary>
        /// Selects where messages go: `true` writes them to `problem`, `false` writes them to the
        /// session status line.
        /// </summary>
        public bool raw;
        public ProblemLine problem;
        public string? checking;
        public LocalTerminalSession session;
        /// <summary>
        /// Compared with `_checkingShownBy` to tell whether the status line's "checking" text
        /// belongs to this check. `Dropped` also compares it with `_pathCheck`.
        /// </summary>
        public int generation;
        public ITerminalSessionPaths paths;
        public string path;
        public Func<string?>? also;
        public string? refused;
        public Action action;
        public bool answeredInline;

        /// <summary>
        /// Calls `settled` first, even when nothing is cleared. It then removes the "checking" text
        /// only if it is still this check's own. Returns `true` only when it cleared it. For
        /// example, with `raw` false, `_checkingShownBy == generation` and `_status == checking`,
        /// the status becomes "" and the result is `true`. If a later check has replaced the line,
        /// the line is left alone and the result is `false`.
        /// </summary>
        internal bool ClearChecking()
        {
            settled?.Invoke();
            if (raw ? problem.Get() != checking : session._checkingShownBy != generation || session._status != checking)
                return false;
            if (raw)
                problem.Set(null);
            else
                session._status = "";
            return true;
        }

        /// <summary>
        /// `words` goes to the problem line in raw mode; `shown` is the evidence form used for the
        /// status line.
        /// </summary>
        internal void ShowProblem(string words, string shown)
        {
            if (raw)
            {
                problem.Set(words);
                return;
            }
            session.StatusEvidence(shown);
        }

        /// <summary>
        /// Returns a refusal or the `also` text, never both. `also` is only invoked when the path
        /// is not refused. Raw mode uses `Refusal` and status mode uses `RefusalShown`.
        /// </summary>
        internal (string? Refusal, string? Also) Check()
        {
            string? refusal = raw ? paths.Refusal(path) : paths.RefusalShown(path);
            if (refusal == null)
                return (null, also?.Invoke());
            return (refusal, null);
        }

        /// <summary>
        /// Priority is refusal first, then `also`, then the guarded action. A custom `refused` text
        /// replaces the provider's refusal wording.
        /// </summary>
        internal void Answer((string? Refusal, string? Also) answer)
        {
            ClearChecking();
            if (answer.Refusal != null)
            {
                if (raw)
                {
                    problem.Set(refused ?? answer.Refusal);
                    return;
                }
                if (refused != null)
                {
                    session._status = refused;
                    return;
                }
                session.StatusEvidence(answer.Refusal);
                return;
            }
            if (answer.Also != null)
            {
                if (raw)
                {
                    problem.Set(answer.Also);
                    return;
                }
                session._status = answer.Also;
                return;
            }
            // Needs at least one page entry. The last entry and its page are captured so that a
            // navigation made by `action` can be detected afterwards.
            PageEntry before = session._entries[^1];
            Page page = before.Page;
            action();
            // If `action` pushed a different entry, or changed the page of the same entry,
            // `AskFirst` runs on the new last entry. An `answeredInline` check skips this step.
            if (!answeredInline
                && !(ReferenceEquals(session._entries[^1], before) && session._entries[^1].Page == page))
                session.AskFirst(session._entries[^1]);
        }

        /// <summary>
        /// Used when the answer arrives as a lane problem rather than a result: the "checking" text
        /// is cleared and the problem is shown in its place.
        /// </summary>
        internal void AnswerLate(LaneProblem lateProblem)
        {
            ClearChecking();
            ShowProblem(lateProblem.Words, lateProblem.Shown);
        }

        internal void Dropped()
        {
            // Reports the drop only when this check's line was still showing and this is still the
            // session's latest path check. A superseded check stays silent.
            if (ClearChecking() && generation == session._pathCheck)
            {
                string words = session.DroppedWords();
                ShowProblem(words, TerminalText.Evidence(words));
            }
        }
    }

    /// <summary>Reads the names that complete a typed path, off the
    /// window's thread.</summary>
    private sealed class CompletionScan
    {
        public string text;
        public string folder;
        public string prefix;
        public bool foldersOnly;
        public char mark;
        public LocalTerminalSession session;
        public Completion completion;
        public string head;
        public Func<string, string>? withHead;

        /// <summary>
        /// Accepts only strict, case-insensitive extensions. "ab" extends to "Abc", but not to "AB"
        /// (equal length) or to "xab".
        /// </summary>
        internal bool Extends(string candidate) =>
            candidate.Length > text.Length && candidate.StartsWith(text, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The result starts empty, so a caught failure still posts an answer: an empty name list
        /// plus the exception's message. Exceptions outside the four caught types leave `Run`, and
        /// nothing is posted.
        /// </summary>
        internal void Run()
        {
            var result = new CompletionResult
            {
                scan = this,
                names = new List<string>(),
                truncated = false,
                problem = null,
            };
            try
            {
                (result.names, result.truncated) = CompletionNames(folder, prefix, foldersOnly, mark);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
            {
                result.problem = e.Message;
            }
            // The return value of `TryPost` is ignored because the result holds nothing that needs
            // releasing.
            session._owner.TryPost(result.Finish, null);
        }

        internal string WithHead(string name) => head + name;
    }

    private sealed class CompletionResult
    {
        public List<string> names;
        public bool truncated;
        public string? problem;
        public CompletionScan scan;

        /// <summary>
        /// Runs on the window's thread. `withHead` falls back to `WithHead`, cached in the field by
        /// `??=`, so by default each completed name gets `head` prepended before `FinishCompletion`
        /// sees it.
        /// </summary>
        internal void Finish()
        {
            scan.session.FinishCompletion(scan.completion,
                names.Select(scan.withHead ??= scan.WithHead).ToList(), truncated, problem);
        }
    }

    /// <summary>Checks the complete archive before a folder is created or a
    /// member renamed in it.</summary>
    private sealed class ArchiveFolderReview
    {
        public LocalTerminalSession session;
        public ArchiveFolderScreen screen;
        public ArchiveJobPassword? password;
        public bool triedPassword;

        /// <summary>
        /// Blocks the calling thread until the review finishes. `GetResult` rethrows the original
        /// exception rather than an `AggregateException`. With `screen.Item` set, the review covers
        /// that item; otherwise it covers `screen.Folder`.
        /// </summary>
        internal ArchiveMemberHost.Review Review(CancellationToken ct)
        {
            var host = new ArchiveMemberHost(session._jobs, session._zip, session._archives);
            ItemRef? item = screen.Item;
            return (item != null
                ? host.ReviewItemAsync(item, password, ct)
                : host.ReviewAsync(screen.Folder, password, ct, null)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Passes `triedPassword` so the password screen can reflect that an earlier password was
        /// already tried.
        /// </summary>
        internal void AskPassword() => session.ShowArchiveFolderPassword(screen, triedPassword);
    }

    private sealed class ArchiveFolderReady
    {
        public ArchiveMemberHost.Review review;
        public ArchiveFolderReview request;

        internal void Show()
        {
            // A stale screen takes no ownership of the review, so the review is disposed here.
            // Otherwise the screen keeps it until submission.
            if (!request.session.ArchiveFolderCurrent(request.screen))
            {
                review.Dispose();
                return;
            }
            request.screen.Review = review;
            request.screen.Stage = ArchiveFolderStage.Ready;
            // The wording differs for a rename and a new folder; both send the next Enter to the
            // final plan review.
            request.screen.Problem = request.screen.Rename
                ? "The complete archive and exact member scope are checked. Enter reviews the new name."
                : "The complete archive is checked. Enter creates this exact folder after one final plan review.";
            request.session.Changed?.Invoke();
        }
    }

    private sealed class ArchiveFolderFailed
    {
        public Exception error;
        public ArchiveFolderReview request;

        internal void Show()
        {
            // A failure for a screen that is no longer current is dropped without any change.
            if (request.session.ArchiveFolderCurrent(request.screen))
            {
                request.screen.Stage = ArchiveFolderStage.Failed;
                request.screen.Problem = (request.screen.Rename ? "Cannot rename this member: " : "Cannot create a folder here: ")
                    + ArchiveEditError(error);
                request.session.Changed?.Invoke();
            }
        }
    }

    /// <summary>Opens a disk for a scan and checks it before the window
    /// starts reading.</summary>
    private sealed class DeviceOpen
    {
        public LocalTerminalSession session;
        public DeviceScanView view;
        public Func<string, string, CancellationToken, IBlockSource>? open;
        public Action<bool>? answerCensus;

        internal void Run()
        {
            // Calls `ReleaseDevice` with no source before opening the device again.
            session._recovery.ReleaseDevice(view.Device.Device, null);
            var opened = new DeviceOpened { request = this, held = null };
            try
            {
                // A session without an `open` delegate throws here; the catch below turns that
                // into a refusal, just as it does for read failures.
                opened.held = (open ?? throw new NotSupportedException("This session cannot read disks."))
                    .Invoke(view.Device.Device, view.Name, CancellationToken.None);
                opened.check = session.CheckDevice(view.Device.Device, view);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or OperationCanceledException)
            {
                // Cancellation is reported as reading not approved. A `DeviceHeldException` shows
                // its own message. Any other caught failure is reported with the disk's name and
                // the message.
                opened.check = new DeviceCheck(null, view.Name, false,
                    e is OperationCanceledException
                        ? "LanteZo did not scan " + TerminalText.Evidence(view.Name) + ": reading it was not approved."
                        : e is DeviceHeldException
                            ? TerminalText.Evidence(e.Message)
                            : "LanteZo did not scan " + TerminalText.Evidence(view.Name) + ": " + TerminalText.Evidence(e.Message),
                    false);
            }
            // A refused or device-less check disposes the source at once, so only a usable check
            // carries an open source to the window's thread.
            if (opened.check.Refusal != null || opened.check.Device is null)
            {
                opened.held?.Dispose();
                opened.held = null;
            }
            // If the post is not accepted, the source is disposed here so that it is not left
            // open.
            if (!session._owner.TryPost(opened.Apply, opened.Release))
                opened.held?.Dispose();
        }

        /// <summary>
        /// Runs after the user answers the root census question. `Interlocked.Exchange` takes the
        /// parked source out exactly once. If the scan view has been replaced, the source is
        /// disposed and nothing else happens.
        /// </summary>
        internal void AnswerCensus(bool clear)
        {
            IBlockSource? held = Interlocked.Exchange(ref session._deviceScanHeld, null);
            if (!ReferenceEquals(session._deviceScanView, view))
            {
                held?.Dispose();
                return;
            }
            if (clear)
            {
                // Ownership of the source passes to the scan.
                session.StartDeviceScan(view, held);
                return;
            }
            // Declining disposes the source and closes the review page, returning to the panels.
            held?.Dispose();
            session.CloseDeviceScanReview();
            session.ClosePage(Page.DeviceScanReview, Page.Panels);
        }
    }

    private sealed class DeviceOpened
    {
        public IBlockSource? held;
        public DeviceCheck check;
        public DeviceOpen request;

        internal void Apply()
        {
            LocalTerminalSession session = request.session;
            // A disposed session or a replaced scan view disposes the source, because no scan will
            // use it.
            if (session._disposed || !ReferenceEquals(session._deviceScanView, request.view))
            {
                held?.Dispose();
                return;
            }
            if (check.Refusal != null || check.Device is null)
            {
                // A refusal has already had its source disposed on the worker, so only the message
                // remains to show.
                session.RefuseDeviceScan(check.Refusal ?? "The disk could not be checked.");
                session.Changed?.Invoke();
                return;
            }
            if (check.CensusUnknown)
            {
                // Parks the source in the session, disposing any source parked earlier, until
                // `AnswerCensus` takes it back. The callback delegate is cached in `answerCensus`.
                Interlocked.Exchange(ref session._deviceScanHeld, held)?.Dispose();
                session.AskRootCensus(request.view.Name, request.answerCensus ??= request.AnswerCensus);
                session.Changed?.Invoke();
                return;
            }
            session.StartDeviceScan(request.view, held);
            session.Changed?.Invoke();
        }

        internal void Release() => held?.Dispose();
    }

    /// <summary>Builds the recovery root of an opened disk and hands it to
    /// the window, or releases the disk when the window is gone.</summary>
    private sealed class DeviceRoot
    {
        public LocalTerminalSession session;
        public DeviceScanView view;
        public IBlockSource? held;
        public Action? releaseLater;

        internal void Run()
        {
            var ready = new DeviceRootReady { request = this };
            // The recovery root is built on the already opened source `held`, together with the
            // device's length and identity.
            ready.root = session._recovery.ForDevice(view.Device.Device, view.Name, null,
                view.Device.Length, view.Device.Identity, held);
            // When the post is not accepted, the release runs at once on this thread. Otherwise
            // `ReleaseLater`, cached in its field, is handed over together with `Open`.
            if (!session._owner.TryPost(ready.Open, releaseLater ??= ReleaseLater))
                Release();
        }

        internal void Release() => session._recovery.ReleaseDevice(view.Device.Device, held);

        /// <summary>
        /// Moves the release onto the thread pool.
        /// </summary>
        internal void ReleaseLater() => Task.Run(Release);
    }

    private sealed class DeviceRootReady
    {
        public Location root;
        public DeviceRoot request;

        internal void Open()
        {
            // A stale or disposed answer releases the device through `Task.Run`, so the release is
            // not done on the window's thread.
            if (request.session._disposed || !ReferenceEquals(request.session._deviceScanView, request.view))
            {
                Task.Run(request.Release);
                return;
            }
            // The scan view takes the root and the held source.
            request.session.OpenDeviceScan(request.view, root, request.held);
            request.session.Changed?.Invoke();
        }
    }

    /// <summary>Counts the volumes of a disk image before it opens
    /// read-only in a new tab.</summary>
    private sealed class ImageScan
    {
        public LocalTerminalSession session;
        public Location scanned;
        public ITerminalSessionPaths paths;
        public string path;
        public string shown;
        public int panel;
        public Location opener;

        /// <summary>
        /// Runs the refusal check first. Only an ordinary file that is not refused is opened. The
        /// volume count is the number of partition table slots plus the volumes found by the quick
        /// search: for example, 2 slots and 1 extra find give 3. Read failures of the three caught
        /// types become `problem`.
        /// </summary>
        internal void Run()
        {
            var result = new ImageScanResult
            {
                scan = this,
                volumes = 0,
                problem = null,
                refused = null,
                ordinary = false,
            };
            try
            {
                result.refused = paths.Refusal(path);
                result.ordinary = result.refused == null && TerminalLocalFacts.IsOrdinaryFile(path);
                if (result.ordinary)
                {
                    using var image = new ImageFileSource(path);
                    // The list passed in is a fresh, empty one that is not kept.
                    IReadOnlyList<VolumeSlot> slots = PartitionTable.Find(image, new List<string>());
                    result.volumes = slots.Count + PartitionSearch.Quick(image, slots, CancellationToken.None).Count;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                result.problem = e.Message;
            }
            session._owner.TryPost(result.Show, null);
        }
    }

    private sealed class ImageForget
    {
        public int rescanPanel;
        public ListingModel rescanned;
        public ImageScan scan;
        public Action? refresh;

        /// <summary>
        /// Posts `Refresh`, cached in its field, after the recovery provider forgets the scanned
        /// location.
        /// </summary>
        internal void Run()
        {
            scan.session._recovery.Forget(scan.scanned);
            scan.session._owner.TryPost(refresh ??= Refresh, null);
        }

        internal void Refresh()
        {
            // Refreshes only when the same listing object still fills that panel at the scanned
            // location.
            if (scan.session._disposed
                || !ReferenceEquals(scan.session._panels[rescanPanel], rescanned)
                || !Equals(rescanned.Location, scan.scanned))
                return;
            rescanned.Refresh();
            scan.session.Changed?.Invoke();
        }
    }

    private sealed class ImageScanResult
    {
        public string? refused;
        public bool ordinary;
        public string? problem;
        public int volumes;
        public ImageScan scan;

        internal void Show()
        {
            LocalTerminalSession session = scan.session;
            if (session._disposed)
                return;
            // Cases are checked in order: refusal; file not ordinary (nothing was read and nothing
            // failed); read failure; panel changed; and finally opening the tab.
            if (refused != null)
                session._status = refused;
            else if (!ordinary && problem == null)
                session._status = session.FitKeys(session._width,
                [
                    "This disk image is not an ordinary file. Nothing was scanned.",
                    "Not an ordinary file; nothing was scanned.",
                ]);
            else if (problem != null)
                session.StatusEvidence(scan.shown + " cannot be read as a disk image: " + TerminalText.Evidence(problem));
            else if (session._active != scan.panel || !session.IsLive(Page.Panels) || !Equals(session.Active.Location, scan.opener))
                session._status = "The panel changed while the image was read; focus it and press R again.";
            else
            {
                PanelTab before = session._tabs[scan.panel][session._tabIndex[scan.panel]];
                // A count of exactly 1 is passed as 1; a count of 0 or above 1 is passed as null.
                session.OpenNewTab(RecoveryProvider.ForImage(scan.path, volumes == 1 ? 1 : null));
                PanelTab? opened = session._tabs[scan.panel][session._tabIndex[scan.panel]];
                // Status and back-link are set only when `OpenNewTab` actually changed the current
                // tab.
                if (opened != null && !ReferenceEquals(opened, before))
                {
                    opened.OpenedFrom = before;
                    // `FitKeys` picks among the variants for the window width; each list runs from
                    // longest to shortest. The wording depends on 0, 1 or more volumes.
                    session._status = volumes == 0
                        ? session.FitKeys(session._width,
                        [
                            $"No volume was found in {scan.shown}: it may be no disk image. Backspace closes this tab.",
                            "No volume found; it may be no disk image. Backspace closes this tab.",
                            "No volume found; it may be no disk image.",
                        ])
                        : volumes == 1
                        ? session.FitKeys(session._width,
                        [
                            "Reading deleted items read-only. On a file: Enter shows its evidence, F3 views it, F5 reviews recovery to TARGET.",
                            "Read-only image. On a file: Enter evidence, F3 view, F5 review a copy to TARGET.",
                            "Read-only. On a file: Enter evidence, F3 view, F5 recover.",
                        ])
                        : session.FitKeys(session._width,
                        [
                            "Reading the disk's volumes read-only. On a volume: Enter opens it, F3 shows its evidence, F5 reviews recovery of all.",
                            "Read-only disk image. On a volume: Enter open, F3 evidence, F5 recover all.",
                            "Read-only. Volume: Enter open, F3 evidence, F5 recover all.",
                        ]);
                }
            }
            // Runs for every case, including refusals, once the session is not disposed.
            session.Changed?.Invoke();
        }
    }

    private sealed class RecoveryContentOpen
    {
        public LocalTerminalSession session;
        public Location location;
        public EntryData entry;
        public bool hex;
        public Page returnPage;
        public ItemRef item;

        internal void Open() => session.OpenRecoveryContent(location, entry, hex, returnPage, true);

        /// <summary>
        /// Opens the item through the recovery provider, which must be a `ResourceProvider` for the
        /// cast to succeed. No content raises an `IOException` carrying a message for the user.
        /// </summary>
        internal IHeldContentSource Content() =>
            new ArchiveMemberContent(((ResourceProvider)session._recovery).OpenContent(item)
                ?? throw new IOException("No recovered content is available for this item."));
    }

    /// <summary>Submits a reviewed folder or rename inside an archive as a
    /// job.</summary>
    private sealed class ArchiveFolderSubmit
    {
        public ArchiveFolderScreen screen;
        public string draft;
        public LocalTerminalSession session;
        public bool submissionAttempted;

        /// <summary>
        /// Records the listing, folder and mark revision a job came from. `TryAdd` keeps the first
        /// record if the same job is accepted twice.
        /// </summary>
        internal void Accepted(Job accepted)
        {
            session._origins.TryAdd(accepted, (screen.Listing, screen.Folder, screen.MarkRevision));
        }
    }

    private sealed class ArchiveFolderPlan
    {
        public ArchiveMemberHost.Review review;
        public ArchiveFolderSubmit submit;

        /// <summary>
        /// Both plans act on the reviewed folder path with `draft` as the new name or folder.
        /// </summary>
        internal ArchivePlan Plan(CancellationToken ct) =>
            submit.screen.Rename
                ? review.Rename(submit.screen.Folder.Path, submit.draft, ct)
                : review.CreateFolder(submit.screen.Folder.Path, submit.draft, ct);
    }

    private sealed class ArchiveFolderSubmitted
    {
        public Job job;
        public ArchiveFolderPlan plan;

        internal void Show()
        {
            ArchiveFolderSubmit submit = plan.submit;
            if (!submit.session.ArchiveFolderCurrent(submit.screen))
                return;
            // Closes the screen before reporting, and only while that screen is still current.
            submit.session.CloseArchiveFolder();
            submit.session.StatusEvidence(job.ShortId
                + (submit.screen.Rename ? " renames to " : " creates ")
                + TerminalText.Evidence(submit.draft)
                + " in "
                + TerminalText.PathEvidence(plan.review.Path)
                + ". F12 shows its journal.");
            submit.session.Changed?.Invoke();
        }
    }

    private sealed class ArchiveFolderNotSubmitted
    {
        public Exception error;
        public ArchiveFolderSubmit submit;

        internal void Show()
        {
            if (submit.session.ArchiveFolderCurrent(submit.screen))
            {
                // A failure after submission was attempted marks the screen Failed; a failure
                // before then returns it to Ready.
                submit.screen.Stage = submit.submissionAttempted ? ArchiveFolderStage.Failed : ArchiveFolderStage.Ready;
                submit.screen.Problem = (submit.screen.Rename ? "Rename" : "Folder") + " was not submitted: "
                    + ArchiveEditError(error);
                submit.session.Changed?.Invoke();
            }
        }
    }

    /// <summary>Opens an archive's read view, asking for its password when
    /// it needs one.</summary>
    private sealed class ArchiveRead
    {
        public LocalTerminalSession session;
        public ArchiveReadAttempt attempt;
        public ArchiveJobPassword? password;
        public Func<CancellationToken, PreparedLocation>? openView;

        /// <summary>
        /// Passes `false` as the last argument to `OpenReadView`.
        /// </summary>
        internal PreparedLocation Open(CancellationToken token) =>
            session._archives.OpenReadView(attempt.Location, password, token, false);

        internal void Finish() => session.FinishArchiveRead(attempt);
    }

    private sealed class ArchivePasswordAsk
    {
        public TaskCompletionSource<ArchiveJobPassword?> answer;
        public ArchiveRead read;

        internal void Ask() => read.session.ShowArchivePassword(read.attempt, answer);

        /// <summary>
        /// `TrySetResult` completes the wait with no password and does nothing if an answer was
        /// already set.
        /// </summary>
        internal void Decline() => answer.TrySetResult(null);
    }

    private sealed class ArchiveReadReady
    {
        public PreparedLocation ready;
        public ArchivePasswordAsk ask;

        internal void Complete() => ask.read.session.CompleteArchiveRead(ask.read.attempt, ready);
    }

    private sealed class ArchiveReadFailed
    {
        public Exception error;
        public ArchiveRead read;

        /// <summary>
        /// Applies only to the current read attempt; stale failures are dropped. Unlike most result
        /// methods, it does not call `Changed`.
        /// </summary>
        internal void Show()
        {
            if (read.session.CurrentArchiveRead(read.attempt))
                read.session._status = "Cannot open the archive: " + error.Message;
        }
    }

    private sealed class RemoteContentOpen
    {
        public LocalTerminalSession session;
        public ResourceProvider provider;
        public ItemRef item;

        internal bool Opening() => session._viewerOpening;

        /// <summary>
        /// No content from the provider raises an `IOException` carrying a message for the user.
        /// </summary>
        internal IHeldContentSource Content() =>
            new ArchiveMemberContent(provider.OpenContent(item)
                ?? throw new IOException("The server did not open this file."));
    }

    /// <summary>Prepares the private copy of a server file for editing.</summary>
    private sealed class RemoteEditPrepare
    {
        public LocalTerminalSession session;
        public RemoteEditScreen screen;
        public SftpProvider provider;
        public string kept;
        public Func<IDisposable>? beginMutation;

        /// <summary>
        /// Wraps the job store's direct mutation scope; the preparation calls it through the
        /// `beginMutation` delegate.
        /// </summary>
        internal IDisposable BeginMutation() => session._jobs.BeginDirectMutation();

        internal void ShowKept()
        {
            if (!session._disposed)
            {
                session.StatusEvidence(kept);
                session.Changed?.Invoke();
            }
        }
    }

    private sealed class RemoteEditPrepared
    {
        public Func<Exception?>? failure;
        public EditPreparationResult prepared;
        public RemoteEditPrepare edit;

        internal EditPreparationResult Prepare(CancellationToken ct)
        {
            // Stops before touching the store if already cancelled. A missing connection session
            // fails with an `IOException` before preparation begins.
            ct.ThrowIfCancellationRequested();
            var record = new RemoteEditRecord { prepared = this };
            record.store = edit.session.EditStore();
            record.id = edit.screen.Folder.Session ?? throw new IOException("The server connection was lost.");
            string? kept = null;
            try
            {
                // Preparation receives the record's lookup and create steps, the cached mutation
                // delegate, and a cancellation check.
                return EditSessionPreparation.Prepare(edit.provider, record.Find, record.Create,
                    edit.beginMutation ??= edit.BeginMutation, ct.ThrowIfCancellationRequested, ct);
            }
            catch (Exception e) when ((kept = RetainedEditEvidence(e)) != null)
            {
                edit.kept = kept;
                throw;
            }
        }

        internal void Ready()
        {
            if (!edit.session.RemoteEditCurrent(edit.screen))
                return;
            edit.screen.Session = prepared.Session;
            // A fresh edit starts as unchanged, compared against the session's base SHA-256.
            edit.screen.Working = new EditWorkingReview(EditState.Unchanged, prepared.Session.BaseSha256);
            edit.screen.Stage = RemoteEditStage.Ready;
            edit.screen.Problem = "Private copy retained. Enter opens your editor; F4 later reviews or resumes this edit.";
            edit.session.Changed?.Invoke();
        }

        /// <summary>
        /// Used when preparation found an existing edit: the screen adopts its session and reads
        /// the working copy instead of starting fresh.
        /// </summary>
        internal void ReadWorking()
        {
            if (!edit.session.RemoteEditCurrent(edit.screen))
                return;
            edit.screen.Session = prepared.Session;
            edit.session.ReadRemoteEditWorking(edit.screen);
        }
    }

    private sealed class RemoteEditRecord
    {
        public EditSessionStore store;
        public string id;
        public RemoteEditPrepared prepared;

        internal EditSessionRecord Find() => store.FindRemote(id, prepared.edit.screen.Path);

        /// <summary>
        /// A failure supplied through `failure` is thrown before anything is created. The selected
        /// item must still match the server's current source, or the record is refused. The display
        /// name falls back to "server" when no remote profile is found.
        /// </summary>
        internal EditSessionRecord Create(ResourceProvider checkedProvider, CancellationToken stop)
        {
            Exception? failure = prepared.failure?.Invoke();
            if (failure != null)
                throw failure;
            RemoteEditPrepare edit = prepared.edit;
            ItemRef item = edit.screen.Item ?? throw new IOException("The selected server file was lost.");
            if (!edit.provider.MatchesSelectedSources([item], stop))
                throw new IOException("The server file changed since its listing. Refresh the panel and review F4 again.");
            return store.CreateRemoteFrom(id,
                edit.session._remote?.Connections.Profile(id)?.Display ?? "server",
                edit.screen.Path, checkedProvider, item, edit.provider.GetOriginMark(edit.screen.Folder), stop);
        }
    }

    private sealed partial class RemoteEditPrepareFailure
    {
        public Exception error;
        public string retained;
        public RemoteEditPrepare edit;
    }
}
