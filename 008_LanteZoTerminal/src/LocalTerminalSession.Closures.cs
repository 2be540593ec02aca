/*
 * Holds small state-carrying objects that LocalTerminalSession hands to background work and posts
 * back to its owner. Most pair a worker step (review, plan, capture, count, check, execute) with a
 * Show, Publish or Finish step that writes the outcome onto a screen, draft or session field and
 * then raises Changed. Most result steps first confirm that the session still shows the same
 * screen, page, generation or check number, and return quietly otherwise, so late answers from
 * abandoned work do not overwrite newer state. Archive commit, save-copy and discard failures move
 * the edit screen back to Ready with a Problem text that says the private edit is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Edits;
namespace LanteZo.Terminal;
internal sealed partial class LocalTerminalSession : IDisposable
{

        private sealed partial class Selectors
        {
            internal Principal? PrincipalOf(WindowsAce entry) => entry.Principal;
            /// <summary>
            /// True only for a non-null Allow entry whose Flags are exactly zero; any set flag
            /// makes the entry not plain.
            /// </summary>
            internal bool IsPlainAllow(WindowsAce entry) => entry != null && entry.Kind == WindowsAceKind.Allow && entry.Flags == 0;
            internal string NameOf(ItemRef item) => item.Name;
        }

        /// <summary>
        /// Carries the inputs for reviewing a retained archive edit before Commit; its result is
        /// shown through ArchiveCommitReviewed or ArchiveCommitReviewFailed.
        /// </summary>
        private sealed class ArchiveCommitReview
        {
            public LocalTerminalSession session;
            public EditSessionRecord record;
            public ArchiveJobPassword? password;
            public ArchiveEditScreen screen;
            /// <summary>
            /// Passed as the retry argument when the password prompt is shown again, so the second
            /// prompt is marked as a retry.
            /// </summary>
            public bool triedPassword;
            /// <summary>
            /// Blocks the calling thread on the async review, then reads both the check and
            /// SourceSha256 before the using declaration disposes the review.
            /// </summary>
            internal (CommitCheck, string) Review(CancellationToken ct)
            {
                using ArchiveEditHost.Review review = session.ArchiveEdits().ReviewRetainedAsync(
                    record, password, ct).GetAwaiter().GetResult();
                return (session.ArchiveEdits().Check(record, review), review.SourceSha256);
            }

            internal void AskPassword() => session.ShowArchiveEditPassword(screen, forCommit: true, retry: triedPassword);
        }

        private sealed class ArchiveCommitReviewed
        {
            /// <summary>
            /// The check and source hash from Review; Show copies both onto the screen, where
            /// ArchiveCommitPlan later compares them against a fresh review.
            /// </summary>
            public (CommitCheck Check, string Sha256) result;

            public ArchiveCommitReview review;
            internal void Show()
            {
                // The screen may have been closed or replaced while the review ran; in that case
                // nothing is shown and Changed is not raised.
                if (!review.session.ArchiveEditCurrent(review.screen))
                    return;
                review.screen.ArchiveCheck = result.Check;
                review.screen.ReviewedSha256 = result.Sha256;
                // Stale goes back to Ready with no confirmation step; every other check value
                // moves on to ConfirmCommit.
                if (result.Check == CommitCheck.Stale)
                {
                    review.screen.Stage = ArchiveEditStage.Ready;
                    review.screen.Problem = "The original member changed, vanished or became ambiguous. Save a separate copy with F5.";
                }
                else
                {
                    review.screen.Stage = ArchiveEditStage.ConfirmCommit;
                    review.screen.Problem = null;
                    // Empties the archive edit page's field, if the page has one, before the
                    // confirmation question is asked.
                    review.session.FieldOf(Page.ArchiveEdit)?.Set("", 16, 0, 0);
                    review.session.AskFirst(Page.ArchiveEdit);
                }

                review.session.Changed?.Invoke();
            }

        }

        private sealed class ArchiveCommitReviewFailed
        {
            public Exception error;

            public ArchiveCommitReview review;
            internal void Show()
            {
                if (review.session.ArchiveEditCurrent(review.screen))
                {
                    review.screen.Stage = ArchiveEditStage.Ready;
                    review.screen.Problem = "Cannot review this archive for Commit: " + ArchiveEditError(error) + " The private edit is kept.";
                    review.session.Changed?.Invoke();
                }
            }
        }

        /// <summary>
        /// Predicates for searching help paragraphs relative to the session's current help scroll
        /// offset, read at the moment each predicate is called.
        /// </summary>
        private sealed class HelpParagraphSearch
        {
            public (int Start, string Text)[] paragraphs;

            public string pattern;

            public bool inclusive;

            public LocalTerminalSession session;
            /// <summary>
            /// Ordinal, case-insensitive substring test, so a pattern matches regardless of letter
            /// case.
            /// </summary>
            internal bool Matches(int index) => paragraphs[index].Text.Contains(pattern, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// With inclusive set, a paragraph that starts exactly at the offset counts as ahead;
            /// for example, with offset 40, a paragraph at 40 is ahead when inclusive and is
            /// neither ahead nor behind when not.
            /// </summary>
            internal bool IsAhead((int Start, string Text) paragraph) => inclusive ? paragraph.Start >= session._helpOffset : paragraph.Start > session._helpOffset;

            internal bool IsBehind((int Start, string Text) paragraph) => paragraph.Start < session._helpOffset;
        }

        /// <summary>
        /// Re-reviews the archive right before the commit job is submitted and refuses to continue
        /// unless it matches what the user confirmed.
        /// </summary>
        private sealed class ArchiveCommitPlan
        {
            public EditSessionRecord record;
            public ArchiveJobPassword? password;
            public ArchiveEditHost.Review reviewForSubmit;
            public ArchiveEditScreen screen;

            public EditCommitCopy copy;

            public ArchiveJobPassword? readback;
            public LocalTerminalSession session;
            internal (ArchiveEditHost Host, ArchivePlan Plan) Plan(CancellationToken ct)
            {
                ArchiveEditHost host = session.ArchiveEdits();
                // The review gets its own copy of the password; the catch disposes that copy only
                // if the review throws, then rethrows.
                ArchiveJobPassword? clone = CloneArchivePassword(password);
                // reviewForSubmit is stored before the comparison below, so the field is set even
                // when the mismatch throws.
                try { reviewForSubmit = host.ReviewRetainedAsync(record, clone, ct).GetAwaiter().GetResult(); }
                catch { clone?.Dispose(); throw; }
                // Both the source hash and the check result must equal the values shown on the
                // screen at confirmation time; any difference aborts before a commit copy is
                // prepared.
                if (reviewForSubmit.SourceSha256 != screen.ReviewedSha256 || host.Check(record, reviewForSubmit) != screen.ArchiveCheck)
                    throw new IOException("The archive changed after review. Return to F4 and review Commit again.");
                copy = session.EditStore().PrepareCommit(record, session._paths.Scratch, ct, ct.ThrowIfCancellationRequested);
                // The last argument is true only when the confirmed check was Unchanged.
                ArchivePlan plan = host.Plan(record, reviewForSubmit, copy, screen.ArchiveCheck == CommitCheck.Unchanged);
                // A separate password copy taken from the review, kept on the plan for reading the
                // archive back.
                readback = reviewForSubmit.CopyPassword();
                return (host, plan);
            }

        }

        /// <summary>
        /// Links an accepted commit job to the edit record, sealed copy and password, and updates
        /// the screen once the job is accepted.
        /// </summary>
        private sealed class ArchiveCommitQueued
        {
            public ArchiveCommitPlan plan;

            public Job registered;

            public EditCommitCopy sealedCopy;

            public ArchiveJobPassword? retainedPassword;

            public Job job;
            internal void Register(Job accepted)
            {
                registered = accepted;
                // Registration with the session's commit table happens under _archiveCommitGate,
                // so it is serialized with any other code that takes that lock.
                lock (plan.session._archiveCommitGate) plan.session._archiveCommits.Register(accepted, plan.record, sealedCopy, retainedPassword);
            }

            internal void Show()
            {
                // Only a screen still in Capturing moves to Committing; if the stage has changed
                // meanwhile, this update is skipped.
                if (!plan.session.ArchiveEditCurrent(plan.screen) || plan.screen.Stage != ArchiveEditStage.Capturing)
                    return;
                plan.screen.Stage = ArchiveEditStage.Committing;
                plan.screen.Problem = job.ShortId + " accepted. F12 opens its operation and journal.";
                plan.session.Changed?.Invoke();
            }
        }

        private sealed class ArchiveCommitNotAdmitted
        {
            public Exception error;

            public ArchiveCommitPlan plan;
            internal void Show()
            {
                if (plan.session.ArchiveEditCurrent(plan.screen))
                {
                    plan.screen.Stage = ArchiveEditStage.Ready;
                    plan.screen.Problem = "Commit was not admitted: " + ArchiveEditError(error) + " The private edit is kept.";
                    plan.session.Changed?.Invoke();
                }
            }
        }

        /// <summary>
        /// Checks a hotlist folder off the UI path, then delivers the answer only if this check is
        /// still the newest one.
        /// </summary>
        private sealed class HotlistFolderCheck
        {
            public bool refuse;
            public ITerminalSessionPaths paths;
            public string folder;
            public LocalTerminalSession session;
            public int check;
            public Action<string, bool> then;
            /// <summary>
            /// A refused folder returns its refusal text with Ordinary false and is not probed
            /// further; otherwise Refused is null and Ordinary comes from the directory test. The
            /// refusal check runs only when refuse is set.
            /// </summary>
            internal (string Refused, bool Ordinary) Check()
            {
                if (refuse)
                {
                    string refused = paths.RefusalShown(folder);
                    if (refused != null)
                        return (refused, false);
                }
                return (null, TerminalLocalFacts.IsOrdinaryDirectory(folder));
            }

            internal void Answer((string Refused, bool Ordinary) answer, LaneProblem problem)
            {
                var shown = new HotlistFolderAnswer { check = this, problem = problem, answer = answer };
                // The check number must equal _hotlistCheck, so a newer check makes this answer
                // stale and drops it.
                if (session._disposed || check != session._hotlistCheck || !session.IsLive(Page.Hotlist))
                    return;
                // If the hotlist is live but not visible, the answer is parked in _hotlistAnswer
                // to run when the page is shown.
                if (session.VisiblePage == Page.Hotlist)
                    shown.Show();
                else
                    session._hotlistAnswer = shown.Show;
                session.Changed?.Invoke();
            }
        }

        private sealed class HotlistFolderAnswer
        {
            public LaneProblem problem;
            public (string Refused, bool Ordinary) answer;
            public HotlistFolderCheck check;
            /// <summary>
            /// Clears the checking marker and any old message first. A problem takes precedence:
            /// its text is shown and the continuation is not called.
            /// </summary>
            internal void Show()
            {
                check.session._hotlistChecking = null;
                check.session._hotlistMessage = null;
                if (problem != null)
                {
                    check.session._hotlistMessage = problem.Shown;
                    return;
                }
                // The continuation receives the refusal text, null when allowed, and the
                // ordinary-directory flag.
                check.then(answer.Refused, answer.Ordinary);
            }
        }

        /// <summary>
        /// Inputs for computing link preview rows in the background; generation records which
        /// review round started this run.
        /// </summary>
        private sealed class LinkPreviewRun
        {
            public bool typed;
            public CancellationToken token;
            public string name;
            public ITerminalSessionPaths paths;
            public LinkReview review;
            public LinkOptions options;
            public IFileSystemOperations files;
            public LocalTerminalSession session;
            public int generation;
            public Func<string, bool> exists;
            /// <summary>
            /// Treats a path as existing exactly when TryGetInfo returns a non-null result.
            /// </summary>
            internal bool Exists(string path) => files.TryGetInfo(path) != null;
        }

        private sealed class LinkPreviewDone
        {
            public IReadOnlyList<LinkPreview> rows;
            public string problem;
            public LinkPreviewRun run;
            internal void Publish()
            {
                // The result is dropped if the session is disposed, a different link review is
                // open, or the review's generation has moved on; in those cases Computing is left
                // unchanged.
                if (run.session._disposed || run.session._link != run.review || run.generation != run.review.Generation)
                    return;
                run.review.Rows = rows;
                run.review.Problem = problem;
                run.review.Computing = false;
                run.session.Changed?.Invoke();
            }
        }

        /// <summary>
        /// Per-run cache of volume information keyed by the exact path string, so differently
        /// spelled paths on one volume are queried separately.
        /// </summary>
        private sealed class LinkVolumeLookup
        {
            public Dictionary<string, VolumeInfo> volumes;
            public LinkPreviewDone done;
            internal VolumeInfo VolumeOf(string path)
            {
                // Cancellation is checked on every lookup, including cached hits.
                done.run.token.ThrowIfCancellationRequested();
                if (!volumes.TryGetValue(path, out VolumeInfo volume))
                    volumes[path] = volume = done.run.files.GetVolumeInfo(path);
                return volume;
            }
        }

        private sealed class FolderSizeRun
        {
            public LocalTerminalSession session;
            public FolderSizing sizing;
            public IFileSystemOperations files;
            internal void CountAgain() => session.CountFolderSizes(true);
        }

        private sealed class FolderSizeCount
        {
            public string path;
            public string name;
            public FolderSizeRun run;
            /// <summary>
            /// Counts one folder's size under a token that fires when either the caller's token or
            /// the sizing's Stop source is cancelled.
            /// </summary>
            internal (SizeProgress, long?, bool) Count(CancellationToken ct)
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, run.sizing.Stop.Token);
                long? written = null;
                // The last-write time is best effort: IO, access and argument errors leave it null
                // instead of failing the count.
                try { written = Directory.GetLastWriteTimeUtc(path).Ticks; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
                string identity = run.files.GetFileIdentity(path);
                // Tuple elements evaluate left to right, so the size is computed before the
                // identity is read a second time; the flag is true when an identity existed before
                // and differs afterwards, meaning the folder was replaced during the count. A null
                // first identity always gives false.
                return (DirectorySizer.Compute(path, null, linked.Token), written,
                    identity != null && run.files.GetFileIdentity(path) != identity);
            }

            /// <summary>
            /// Posts FinishFolderSize back to the session owner and returns whether the post was
            /// accepted.
            /// </summary>
            internal bool PostFinish(Task<(SizeProgress, long?, bool)> task)
            {
                var finished = new FolderSizeFinish { count = this, task = task };
                return run.session._owner.TryPost(finished.Finish);
            }
        }

        private sealed class FolderSizeFinish
        {
            public Task<(SizeProgress, long?, bool)> task;
            public FolderSizeCount count;
            internal void Finish() => count.run.session.FinishFolderSize(count.run.sizing, count.name, task);
        }

        private sealed class DeviceMemberContent
        {
            public ResourceProvider provider;
            public ItemRef item;
            /// <summary>
            /// A null content stream from the provider becomes an IOException instead of wrapping
            /// null.
            /// </summary>
            internal IHeldContentSource Open() =>
                new ArchiveMemberContent(provider.OpenContent(item) ?? throw new IOException("The device did not open this file."));
        }

        /// <summary>
        /// Destination details for saving the edit as a separate copy, checked again when the copy
        /// is published.
        /// </summary>
        private sealed class ArchiveSaveCopyTarget
        {
            public LocalTerminalSession session;
            public EditSessionRecord record;
            public string destination;
            public string parent;
            public Core.State.AccountMutationCoordinator.Lease ownership;

            public ArchiveEditScreen screen;
            /// <summary>
            /// Fails if the destination is refused, if the parent is no longer an ordinary
            /// directory, or if something already exists at the destination; otherwise it captures
            /// a snapshot of the parent that ArchiveSaveCopy later matches.
            /// </summary>
            internal DestinationPathReview ReviewDestination(CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                string refused = session._paths.Refusal(destination);
                if (refused != null) throw new IOException(refused);
                if (!TerminalLocalFacts.IsOrdinaryDirectory(parent) ||
                    session._jobs.FileOperations.TryGetInfo(destination) != null)
                    throw new IOException("The destination folder or new name changed; no copy was published.");
                return DestinationPathReview.Capture(parent, session._jobs.FileOperations, ct.ThrowIfCancellationRequested);
            }

        }

        private sealed class ArchiveSaveCopy
        {
            public Location local;

            public DestinationPathReview folder;

            public EditCommitCopy sealedCopy;

            public string lost;
            public ArchiveSaveCopyTarget target;
            /// <summary>
            /// Seals a copy of the edit into the scratch area, reading through the provider for the
            /// local location.
            /// </summary>
            internal EditCommitCopy Capture(CancellationToken ct)
            {
                return target.session.EditStore().CaptureSaveCopy(
                    target.record,
                    target.session._paths.Scratch,
                    target.session._providers.For(local),
                    ct.ThrowIfCancellationRequested);
            }

            internal string Publish(CancellationToken ct)
            {
                // The same checks run once before publishing and are then handed to
                // PublishSaveCopy as its check callback.
                CheckPublication();
                return EditSessionStore.PublishSaveCopy(
                    sealedCopy,
                    target.destination,
                    target.session._jobs.FileOperations,
                    CheckPublication,
                    false);

                // Stops on cancellation, a lease that fails verification, a refusal for the
                // destination, or a parent folder that no longer matches the reviewed snapshot.
                void CheckPublication()
                {
                    ct.ThrowIfCancellationRequested();
                    target.ownership?.Verify();
                    string refused = target.session._paths.Refusal(target.destination);
                    if (refused != null) throw new IOException(refused);
                    if (!folder.Matches(
                        target.session._jobs.FileOperations,
                        ct.ThrowIfCancellationRequested))
                        throw new IOException("The destination folder changed during Save copy.");
                }
            }

            internal void Show()
            {
                if (target.session._disposed)
                    return;

                // The status line is written even when the edit screen is no longer current; lost
                // text is appended only when it is non-null.
                target.session.StatusEvidence("Saved a separate copy to " +
                    TerminalText.PathEvidence(target.destination) +
                    ". The private edit stays open." +
                    (lost == null ? "" : " " + TerminalText.Evidence(lost)));
                if (target.session.ArchiveEditCurrent(target.screen))
                {
                    target.screen.Stage = ArchiveEditStage.Ready;
                    // The screen's message takes the same evidence text the status line now shows.
                    target.screen.Message.SetEvidence(target.session.StatusShown);
                }
                target.session.Changed?.Invoke();
            }
        }

        private sealed class ArchiveSaveCopyFailed
        {
            public Exception error;

            public ArchiveSaveCopyTarget target;
            internal void Show()
            {
                if (target.session.ArchiveEditCurrent(target.screen))
                {
                    target.screen.Stage = ArchiveEditStage.Ready;
                    target.screen.Problem = "Save copy was not confirmed: " + error.Message +
                        " The private edit is kept.";
                    target.session.Changed?.Invoke();
                }
            }
        }

        private sealed class ArchiveDiscard
        {
            public EditDiscardReview review;
            public LocalTerminalSession session;
            public ArchiveEditScreen screen;
        }

        private sealed class ArchiveDiscardRun
        {
            public Location local;

            public EditDiscardResult result;
            public ArchiveDiscard discard;
            /// <summary>
            /// Runs the reviewed discard against the edit store and the provider for the local
            /// location.
            /// </summary>
            internal EditDiscardResult Execute(CancellationToken ct)
            {
                return discard.review.Execute(
                    discard.session.EditStore(),
                    discard.session._providers.For(local),
                    ct.ThrowIfCancellationRequested,
                    ct);
            }

            internal void Show()
            {
                if (!discard.session.ArchiveEditCurrent(discard.screen))
                    return;
                // A complete result closes the edit. An incomplete one shows its Issue or a
                // default recovery text, and a null result is reported as the working copy having
                // changed after review with nothing deleted.
                if (result?.Complete == true)
                {
                    discard.session.CloseArchiveEdit();
                    discard.session._status = "Discarded the private edit. The archive was not changed.";
                }
                else
                {
                    discard.screen.Stage = ArchiveEditStage.Ready;
                    discard.screen.Problem = result != null
                        ? result.Issue ?? "Discard did not finish. The remaining files are kept for recovery."
                        : "The working copy changed after review. F4 again before discarding; nothing was deleted.";
                }
                discard.session.Changed?.Invoke();
            }
        }

        private sealed class ArchiveDiscardFailed
        {
            public Exception error;

            public ArchiveDiscard discard;
            internal void Show()
            {
                if (discard.session.ArchiveEditCurrent(discard.screen))
                {
                    discard.screen.Stage = ArchiveEditStage.Ready;
                    discard.screen.Problem = "Discard did not finish: " + error.Message + " The private edit is kept.";
                    discard.session.Changed?.Invoke();
                }
            }
        }

        /// <summary>
        /// Reviews a local selection for upload to a device and turns it into path mappings, within
        /// a limit of 1,000 items and 64 MiB.
        /// </summary>
        private sealed class MtpUploadCapture
        {
            public LocalTerminalSession session;
            public MtpUploadDraft draft;

            public ItemRef[] selected;

            public CancellationToken token;

            public LanteZo.Platform.Windows.Mtp.IMtpMutationDestination targetProvider;

            public bool folders;

            public int generation;

            public Dictionary<ItemRef, SourcePathReview> reviewed;

            public Dictionary<ItemRef, ReviewedSourceTree> trees;

            public MtpUploadMapping[] mappings;

            public string identity;

            public string problem;
            internal (Dictionary<ItemRef, SourcePathReview> reviewed, Dictionary<ItemRef, ReviewedSourceTree> trees, MtpUploadMapping[] mappings, string identity) Capture()
            {
                var capturedReviews = new Dictionary<ItemRef, SourcePathReview>();
                var capturedTrees = new Dictionary<ItemRef, ReviewedSourceTree>();
                var rows = new List<MtpUploadMapping>();
                ResourceProvider provider = session._providers.For(draft.Source);
                // Item budget; files take one item each and trees take their item count, so a file
                // then a 10-item folder leaves 1000, 999, then 989.
                int remaining = 1000;
                // Byte budget of 67,108,864 bytes; only folder trees reduce it, through
                // tree.Bytes.
                long remainingBytes = 64L * 1024 * 1024;
                foreach (ItemRef source in selected)
                {
                    token.ThrowIfCancellationRequested();
                    // The budget is tested before each selected item, so a tree may use exactly
                    // the remaining count passed to FileTreeReview.Capture.
                    if (remaining == 0) throw new IOException("This device upload exceeds the 1,000-item review limit. Narrow the selection.");
                    // Each item must sit directly in the draft's source, be a file or folder, and
                    // carry none of the Unavailable, Link or ReparsePoint flags.
                    if (source.Parent != draft.Source || source.Kind is not (EntryKind.File or EntryKind.Folder) ||
                        (source.Flags & (EntryFlags.Unavailable | EntryFlags.Link | EntryFlags.ReparsePoint)) != 0)
                        throw new IOException("Only ordinary local files and folders can be uploaded. F4 can exclude a hidden mark.");
                    string path = source.FileSystemPath ?? throw new IOException("A selected local item has no path.");
                    string refused = session._paths.Refusal(path);
                    if (refused != null) throw new IOException(refused);
                    if (!SourcePathReview.MatchesSelectionMetadata(source, session._jobs.FileOperations))
                        throw new IOException("The selected local row changed since listing. Refresh and review it again.");
                    var review = SourcePathReview.Capture(path, session._jobs.FileOperations, token.ThrowIfCancellationRequested) ??
                        throw new IOException("The selected local item disappeared while its identity was checked.");
                    // The captured state must have an identity, agree with the row on directory
                    // versus file, and not be a link or reparse point.
                    if (review.Identity == null || review.Info.IsDirectory != source.IsContainer ||
                        review.Info.IsLink || (review.Info.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Source changed or has no stable identity. Esc, refresh, retry.");
                    capturedReviews.Add(source, review);
                    if (source.IsContainer)
                    {
                        FileTreeReview tree = FileTreeReview.Capture(path, session._jobs.FileOperations,
                            provider,
                            token.ThrowIfCancellationRequested,
                            remainingBytes, remaining, false);
                        // The tree must be non-empty and its entry for the root path must have a
                        // version equal to the review captured just above, tying both captures to
                        // the same folder state.
                        if (tree == null || tree.Items.Count == 0 ||
                            tree.Items.FirstOrDefault(item => item.Path == path)?.Version != review)
                            throw new IOException("The folder changed, contains an unsupported link, or exceeds the 1,000-item / 64 MiB review limit. Narrow the tree and retry.");
                        capturedTrees.Add(source, new ReviewedSourceTree(tree, provider));
                        remaining -= tree.Items.Count; remainingBytes -= tree.Bytes;
                        foreach (FileTreeReview.Item item in tree.Items) rows.Add(Mapping(item.Path, item.Version.Info.IsDirectory, item.Version.Info.Size));
                    }
                    else
                    {
                        rows.Add(Mapping(path, false, review.Info.Size)); remaining--;
                    }
                }
                // NamingSafe is always requested, with CreateDirectories added when folders are
                // uploaded; otherwise the alternative repeats NamingSafe, so the request is
                // NamingSafe alone.
                var targetIdentity = targetProvider.CaptureDestinationIdentity(
                    draft.Target,
                    LanteZo.Core.Resources.LocationCapabilities.NamingSafe | (folders
                        ? LanteZo.Core.Resources.LocationCapabilities.CreateDirectories
                        : LanteZo.Core.Resources.LocationCapabilities.NamingSafe),
                    token);
                return (capturedReviews, capturedTrees, rows.ToArray(), targetIdentity);
            }

            /// <summary>
            /// Maps a local path to a device-relative path with forward slashes; for example,
            /// source C:\Src and path C:\Src\a\b.txt give "a/b.txt".
            /// </summary>
            internal MtpUploadMapping Mapping(string path, bool folder, long size)
            {
                string relative = Path.GetRelativePath(draft.Source.Path, path);
                // The source folder itself yields "." and is rejected, as is any path that climbs
                // out of the source with "..".
                if (relative == "." || relative == ".." ||
                    relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new IOException("The selected tree escaped its reviewed source folder.");
                return new MtpUploadMapping(path, relative.Replace(Path.DirectorySeparatorChar, '/'), folder, size);
            }

            internal void Publish()
            {
                // Publishes only while the review page is live, the generation is current and the
                // session still holds this same draft; otherwise the captured values are
                // discarded.
                if (session._disposed || !session.IsLive(Page.MtpUploadReview) ||
                    generation != session._mtpUploadGeneration || session._mtpUpload != draft)
                    return;
                draft.ReviewedSources = reviewed;
                draft.ReviewedTrees = trees;
                draft.Mappings = mappings;
                draft.TargetIdentity = identity;
                draft.Problem = problem;
                session.Changed?.Invoke();
            }
        }

        private sealed class PackQueued
        {
            public LocalTerminalSession session;

            public PackReview review;
            internal void RecordOrigin(Job queued)
            {
                // TryAdd keeps an existing origin entry for the same job instead of replacing it.
                session._origins.TryAdd(queued, (review.Origin, review.Source, review.MarkRevision));
            }
        }

        private sealed class ArchiveAddChange
        {

            public bool standalone;
            /// <summary>
            /// Folders become AddDirectory and any other kind ReplaceFile; standalone changes use
            /// the fixed member name "content" instead of the item's name.
            /// </summary>
            internal ArchiveChange For(ItemRef item) => new ArchiveChange(
                item.Kind == EntryKind.Folder ? ArchiveChangeKind.AddDirectory : ArchiveChangeKind.ReplaceFile,
                standalone ? "content" : item.Name,
                item.FileSystemPath);
        }
        private sealed partial class LaneCheck<T>
        {
            /// <summary>
            /// Set through Volatile.Write to 1 when Run begins, so other threads can see that the
            /// check started.
            /// </summary>
            public int started;

            public Func<T> check;

            /// <summary>
            /// Set to 1 in the finally block, so it is marked even when the check throws.
            /// </summary>
            public int finished;
            public LocalTerminalSession session;
            public string lane;
            /// <summary>
            /// Passed with the lane name to LaneFree, which ties the release to this particular
            /// check.
            /// </summary>
            public int token;

            public Task<T> task;

            public CancellationTokenSource deadline;

            public string path;

            public Action<T, LocalTerminalSession.LaneProblem> answered;
            public Action freeLane;
            /// <summary>
            /// The token argument is ignored. After the check returns or throws, the lane release
            /// is posted to the owner; ??= builds the FreeLane delegate once and reuses it.
            /// </summary>
            internal T Run(CancellationToken _)
            {
                Volatile.Write(ref started, 1);
                try { return check(); }
                finally
                {
                    Volatile.Write(ref finished, 1);
                    session._owner.TryPost(freeLane ??= FreeLane);
                }
            }

            internal void FreeLane() => session.LaneFree(lane, token);
        }
}
