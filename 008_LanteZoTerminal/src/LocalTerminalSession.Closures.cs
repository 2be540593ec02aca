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

        private sealed partial class al
        {
            internal Principal? bkk(WindowsAce entry) => entry.Principal;
            /// <summary>
            /// Only an Allow entry with no flags counts; null gives false.
            /// </summary>
            internal bool bko(WindowsAce entry) => entry != null && entry.Kind == WindowsAceKind.Allow && entry.Flags == 0;
            internal string bkx(ItemRef item) => item.Name;
        }

        private sealed class aq
        {
            public LocalTerminalSession blh;
            public EditSessionRecord record;
            public ArchiveJobPassword? password;
            public ArchiveEditScreen screen;
            public bool triedPassword;
            internal (CommitCheck, string) bli(CancellationToken ct)
            {
                using ArchiveEditHost.Review review = blh.ArchiveEdits().ReviewRetainedAsync(
                    record, password, ct).GetAwaiter().GetResult();
                // The hash is returned with the check so both can be stored on the screen and
                // compared again at submit time.
                return (blh.ArchiveEdits().Check(record, review), review.SourceSha256);
            }

            internal void blj() => blh.ShowArchiveEditPassword(screen, forCommit: true, retry: triedPassword);
        }

        private sealed class ar
        {
            public (CommitCheck Check, string Sha256) result;

            public aq blk;
            internal void bll()
            {
                // The review finishes asynchronously, so its result is dropped if this screen is
                // no longer the current archive edit.
                if (!blk.blh.ArchiveEditCurrent(blk.screen))
                    return;
                blk.screen.ArchiveCheck = result.Check;
                blk.screen.ReviewedSha256 = result.Sha256;
                // A stale member cannot be committed in place. The screen goes back to Ready and
                // points the user to a separate copy, and the confirmation prompt is skipped.
                if (result.Check == CommitCheck.Stale)
                {
                    blk.screen.Stage = ArchiveEditStage.Ready;
                    blk.screen.Problem = "The original member changed, vanished or became ambiguous. Save a separate copy with F5.";
                }
                else
                {
                    blk.screen.Stage = ArchiveEditStage.ConfirmCommit;
                    blk.screen.Problem = null;
                    blk.blh.FieldOf(Page.ArchiveEdit)?.Set("", 16, 0, 0);
                    blk.blh.AskFirst(Page.ArchiveEdit);
                }

                blk.blh.Changed?.Invoke();
            }

        }

        private sealed class au
        {
            public Exception error;

            public aq blm;
            internal void bln()
            {
                if (blm.blh.ArchiveEditCurrent(blm.screen))
                {
                    blm.screen.Stage = ArchiveEditStage.Ready;
                    blm.screen.Problem = "Cannot review this archive for Commit: " + ArchiveEditError(error) + " The private edit is kept.";
                    blm.blh.Changed?.Invoke();
                }
            }
        }

        private sealed class av
        {
            public (int Start, string Text)[] paragraphs;

            public string pattern;

            public bool inclusive;

            public LocalTerminalSession blo;
            internal bool blp(int index) => paragraphs[index].Text.Contains(pattern, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// The inclusive flag decides whether a paragraph starting exactly at the current help
            /// offset counts. For example, at offset 120 an inclusive search matches a paragraph
            /// starting at 120, otherwise only a later one.
            /// </summary>
            internal bool blq((int Start, string Text) paragraph) => inclusive ? paragraph.Start >= blo._helpOffset : paragraph.Start > blo._helpOffset;

            internal bool blr((int Start, string Text) paragraph) => paragraph.Start < blo._helpOffset;
        }

        private sealed class ax
        {
            public EditSessionRecord record;
            public ArchiveJobPassword? password;
            public ArchiveEditHost.Review reviewForSubmit;
            public ArchiveEditScreen screen;

            public EditCommitCopy copy;

            public ArchiveJobPassword? readback;
            public LocalTerminalSession blu;
            internal (ArchiveEditHost Host, ArchivePlan Plan) blv(CancellationToken ct)
            {
                ArchiveEditHost host = blu.ArchiveEdits();
                ArchiveJobPassword? clone = CloneArchivePassword(password);
                // The review gets its own clone of the password. If the review throws, the clone
                // is disposed here; on success it is left with the review.
                try { reviewForSubmit = host.ReviewRetainedAsync(record, clone, ct).GetAwaiter().GetResult(); }
                catch { clone?.Dispose(); throw; }
                // Submit reviews the archive again and refuses unless both the source SHA-256 and
                // the check result equal what the screen showed when the user confirmed. This
                // keeps the plan from being built against an archive the user never reviewed.
                if (reviewForSubmit.SourceSha256 != screen.ReviewedSha256 || host.Check(record, reviewForSubmit) != screen.ArchiveCheck)
                    throw new IOException("The archive changed after review. Return to F4 and review Commit again.");
                copy = blu.EditStore().PrepareCommit(record, blu._paths.Scratch, ct, ct.ThrowIfCancellationRequested);
                // The final argument is true only when the confirmed check was Unchanged.
                ArchivePlan plan = host.Plan(record, reviewForSubmit, copy, screen.ArchiveCheck == CommitCheck.Unchanged);
                readback = reviewForSubmit.CopyPassword();
                return (host, plan);
            }

        }

        private sealed class ay
        {
            public ax blw;

            public Job registered;

            public EditCommitCopy sealedCopy;

            public ArchiveJobPassword? retainedPassword;

            public Job job;
            internal void blx(Job accepted)
            {
                registered = accepted;
                // Registration happens under the commit gate, so the job, its sealed copy and its
                // retained password are recorded together.
                lock (blw.blu._archiveCommitGate) blw.blu._archiveCommits.Register(accepted, blw.record, sealedCopy, retainedPassword);
            }

            internal void bly()
            {
                // Only a screen still in Capturing moves to Committing. A job accepted after the
                // user left that stage does not overwrite the newer stage.
                if (!blw.blu.ArchiveEditCurrent(blw.screen) || blw.screen.Stage != ArchiveEditStage.Capturing)
                    return;
                blw.screen.Stage = ArchiveEditStage.Committing;
                blw.screen.Problem = job.ShortId + " accepted. F12 opens its operation and journal.";
                blw.blu.Changed?.Invoke();
            }
        }

        private sealed class az
        {
            public Exception error;

            public ax blz;
            internal void bma()
            {
                if (blz.blu.ArchiveEditCurrent(blz.screen))
                {
                    blz.screen.Stage = ArchiveEditStage.Ready;
                    blz.screen.Problem = "Commit was not admitted: " + ArchiveEditError(error) + " The private edit is kept.";
                    blz.blu.Changed?.Invoke();
                }
            }
        }

        private sealed class bc
        {
            public bool refuse;
            public ITerminalSessionPaths paths;
            public string folder;
            public LocalTerminalSession bmf;
            public int check;
            public Action<string, bool> then;
            internal (string Refused, bool Ordinary) bmg()
            {
                // A refusal returns with Ordinary false and skips the directory check.
                if (refuse)
                {
                    string refused = paths.RefusalShown(folder);
                    if (refused != null)
                        return (refused, false);
                }
                return (null, TerminalLocalFacts.IsOrdinaryDirectory(folder));
            }

            internal void bmh((string Refused, bool Ordinary) answer, LaneProblem problem)
            {
                var shown = new bd { bmi = this, problem = problem, answer = answer };
                // A late answer is ignored if the session is gone, a newer check was started, or
                // the hotlist page is no longer live.
                if (bmf._disposed || check != bmf._hotlistCheck || !bmf.IsLive(Page.Hotlist))
                    return;
                // When the hotlist is hidden, the answer is kept until the page becomes visible
                // instead of being shown now.
                if (bmf.VisiblePage == Page.Hotlist)
                    shown.bmj();
                else
                    bmf._hotlistAnswer = shown.bmj;
                bmf.Changed?.Invoke();
            }
        }

        private sealed class bd
        {
            public LaneProblem problem;
            public (string Refused, bool Ordinary) answer;
            public bc bmi;
            internal void bmj()
            {
                bmi.bmf._hotlistChecking = null;
                bmi.bmf._hotlistMessage = null;
                // A problem replaces the answer; the continuation is not called.
                if (problem != null)
                {
                    bmi.bmf._hotlistMessage = problem.Shown;
                    return;
                }
                bmi.then(answer.Refused, answer.Ordinary);
            }
        }

        private sealed class bh
        {
            public bool typed;
            public CancellationToken token;
            public string name;
            public ITerminalSessionPaths paths;
            public LinkReview review;
            public LinkOptions options;
            public IFileSystemOperations files;
            public LocalTerminalSession bms;
            public int generation;
            public Func<string, bool> bmt;
            internal bool bmv(string path) => files.TryGetInfo(path) != null;
        }

        private sealed class bi
        {
            public IReadOnlyList<LinkPreview> rows;
            public string problem;
            public bh bmw;
            internal void bmx()
            {
                // Rows are published only for the same link review and generation that started the
                // computation.
                if (bmw.bms._disposed || bmw.bms._link != bmw.review || bmw.generation != bmw.review.Generation)
                    return;
                bmw.review.Rows = rows;
                bmw.review.Problem = problem;
                bmw.review.Computing = false;
                bmw.bms.Changed?.Invoke();
            }
        }

        private sealed class bj
        {
            public Dictionary<string, VolumeInfo> volumes;
            public bi bmy;
            internal VolumeInfo bmz(string path)
            {
                bmy.bmw.token.ThrowIfCancellationRequested();
                // Volume info is cached per path, so each path is looked up once. Cancellation is
                // checked before every lookup.
                if (!volumes.TryGetValue(path, out VolumeInfo volume))
                    volumes[path] = volume = bmy.bmw.files.GetVolumeInfo(path);
                return volume;
            }
        }

        private sealed class bt
        {
            public LocalTerminalSession bnu;
            public FolderSizing sizing;
            public IFileSystemOperations files;
            internal void bnv() => bnu.CountFolderSizes(true);
        }

        private sealed class bu
        {
            public string path;
            public string name;
            public bt bnw;
            internal (SizeProgress, long?, bool) bnx(CancellationToken ct)
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, bnw.sizing.Stop.Token);
                long? written = null;
                // The last write time is optional. If it cannot be read, it stays null and sizing
                // still runs.
                try { written = Directory.GetLastWriteTimeUtc(path).Ticks; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
                // Identity is read before and after sizing. The flag is true only when an identity
                // was known and then changed, which means the folder was replaced while it was
                // being counted. A null first identity never reports a change.
                string identity = bnw.files.GetFileIdentity(path);
                return (DirectorySizer.Compute(path, null, linked.Token), written,
                    identity != null && bnw.files.GetFileIdentity(path) != identity);
            }

            internal bool bny(Task<(SizeProgress, long?, bool)> task)
            {
                var finished = new bv { bnz = this, task = task };
                // Finishing runs on the owner's loop. False means the result could not be posted
                // there.
                return bnw.bnu._owner.TryPost(finished.boa);
            }
        }

        private sealed class bv
        {
            public Task<(SizeProgress, long?, bool)> task;
            public bu bnz;
            internal void boa() => bnz.bnw.bnu.FinishFolderSize(bnz.bnw.sizing, bnz.name, task);
        }

        private sealed class bz
        {
            public ResourceProvider provider;
            public ItemRef item;
            internal IHeldContentSource boi() =>
                new ArchiveMemberContent(provider.OpenContent(item) ?? throw new IOException("The device did not open this file."));
        }

        private sealed class cc
        {
            public LocalTerminalSession bos;
            public EditSessionRecord record;
            public string destination;
            public string parent;
            public Core.State.AccountMutationCoordinator.Lease ownership;

            public ArchiveEditScreen screen;
            internal DestinationPathReview bot(CancellationToken ct)
            {
                // The parent must still be an ordinary folder and the destination name still
                // unused. The folder review captured here is matched again during publication.
                ct.ThrowIfCancellationRequested();
                string refused = bos._paths.Refusal(destination);
                if (refused != null) throw new IOException(refused);
                if (!TerminalLocalFacts.IsOrdinaryDirectory(parent) ||
                    bos._jobs.FileOperations.TryGetInfo(destination) != null)
                    throw new IOException("The destination folder or new name changed; no copy was published.");
                return DestinationPathReview.Capture(parent, bos._jobs.FileOperations, ct.ThrowIfCancellationRequested);
            }

        }

        private sealed class cd
        {
            public Location local;

            public DestinationPathReview folder;

            public EditCommitCopy sealedCopy;

            public string lost;
            public cc bou;
            internal EditCommitCopy bov(CancellationToken ct)
            {
                return bou.bos.EditStore().CaptureSaveCopy(
                    bou.record,
                    bou.bos._paths.Scratch,
                    bou.bos._providers.For(local),
                    ct.ThrowIfCancellationRequested);
            }

            internal string bow(CancellationToken ct)
            {
                // The same checks run once before publishing and are also passed in, so they can
                // repeat while the copy is written. A null ownership lease is skipped.
                CheckPublication();
                return EditSessionStore.PublishSaveCopy(
                    sealedCopy,
                    bou.destination,
                    bou.bos._jobs.FileOperations,
                    CheckPublication,
                    false);

                void CheckPublication()
                {
                    ct.ThrowIfCancellationRequested();
                    bou.ownership?.Verify();
                    string refused = bou.bos._paths.Refusal(bou.destination);
                    if (refused != null) throw new IOException(refused);
                    if (!folder.Matches(
                        bou.bos._jobs.FileOperations,
                        ct.ThrowIfCancellationRequested))
                        throw new IOException("The destination folder changed during Save copy.");
                }
            }

            internal void box()
            {
                if (bou.bos._disposed)
                    return;

                bou.bos.StatusEvidence("Saved a separate copy to " +
                    TerminalText.PathEvidence(bou.destination) +
                    ". The private edit stays open." +
                    (lost == null ? "" : " " + TerminalText.Evidence(lost)));
                if (bou.bos.ArchiveEditCurrent(bou.screen))
                {
                    bou.screen.Stage = ArchiveEditStage.Ready;
                    bou.screen.Message.SetEvidence(bou.bos.StatusShown);
                }
                bou.bos.Changed?.Invoke();
            }
        }

        private sealed class cf
        {
            public Exception error;

            public cc bpa;
            internal void bpb()
            {
                if (bpa.bos.ArchiveEditCurrent(bpa.screen))
                {
                    bpa.screen.Stage = ArchiveEditStage.Ready;
                    bpa.screen.Problem = "Save copy was not confirmed: " + error.Message +
                        " The private edit is kept.";
                    bpa.bos.Changed?.Invoke();
                }
            }
        }

        private sealed class ck
        {
            public EditDiscardReview review;
            public LocalTerminalSession bpk;
            public ArchiveEditScreen screen;
        }

        private sealed class cl
        {
            public Location local;

            public EditDiscardResult result;
            public ck bpl;
            internal EditDiscardResult bpm(CancellationToken ct)
            {
                return bpl.review.Execute(
                    bpl.bpk.EditStore(),
                    bpl.bpk._providers.For(local),
                    ct.ThrowIfCancellationRequested,
                    ct);
            }

            internal void bpn()
            {
                if (!bpl.bpk.ArchiveEditCurrent(bpl.screen))
                    return;
                // A null result means the working copy changed after review and nothing was
                // deleted. An incomplete result keeps the remaining files.
                if (result?.Complete == true)
                {
                    bpl.bpk.CloseArchiveEdit();
                    bpl.bpk._status = "Discarded the private edit. The archive was not changed.";
                }
                else
                {
                    bpl.screen.Stage = ArchiveEditStage.Ready;
                    bpl.screen.Problem = result != null
                        ? result.Issue ?? "Discard did not finish. The remaining files are kept for recovery."
                        : "The working copy changed after review. F4 again before discarding; nothing was deleted.";
                }
                bpl.bpk.Changed?.Invoke();
            }
        }

        private sealed class cm
        {
            public Exception error;

            public ck bpo;
            internal void bpp()
            {
                if (bpo.bpk.ArchiveEditCurrent(bpo.screen))
                {
                    bpo.screen.Stage = ArchiveEditStage.Ready;
                    bpo.screen.Problem = "Discard did not finish: " + error.Message + " The private edit is kept.";
                    bpo.bpk.Changed?.Invoke();
                }
            }
        }

        private sealed class cn
        {
            public LocalTerminalSession bpq;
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
            internal (Dictionary<ItemRef, SourcePathReview> reviewed, Dictionary<ItemRef, ReviewedSourceTree> trees, MtpUploadMapping[] mappings, string identity) bpr()
            {
                var capturedReviews = new Dictionary<ItemRef, SourcePathReview>();
                var capturedTrees = new Dictionary<ItemRef, ReviewedSourceTree>();
                var rows = new List<MtpUploadMapping>();
                ResourceProvider provider = bpq._providers.For(draft.Source);
                // One budget of 1,000 items and 64 MiB covers the whole selection, not each
                // source. For example, a first folder of 400 items and 10 MiB leaves 600 items and
                // 54 MiB for the rest.
                int remaining = 1000;
                long remainingBytes = 64L * 1024 * 1024;
                foreach (ItemRef source in selected)
                {
                    token.ThrowIfCancellationRequested();
                    // This is checked before each source, so a selection stops as soon as an
                    // earlier source used up the item budget.
                    if (remaining == 0) throw new IOException("This device upload exceeds the 1,000-item review limit. Narrow the selection.");
                    // Each source must be a direct child of the draft's source folder and an
                    // ordinary file or folder, not unavailable, a link or a reparse point.
                    if (source.Parent != draft.Source || source.Kind is not (EntryKind.File or EntryKind.Folder) ||
                        (source.Flags & (EntryFlags.Unavailable | EntryFlags.Link | EntryFlags.ReparsePoint)) != 0)
                        throw new IOException("Only ordinary local files and folders can be uploaded. F4 can exclude a hidden mark.");
                    string path = source.FileSystemPath ?? throw new IOException("A selected local item has no path.");
                    string refused = bpq._paths.Refusal(path);
                    if (refused != null) throw new IOException(refused);
                    // The listing's metadata must still match disk before an identity is captured.
                    if (!SourcePathReview.MatchesSelectionMetadata(source, bpq._jobs.FileOperations))
                        throw new IOException("The selected local row changed since listing. Refresh and review it again.");
                    var review = SourcePathReview.Capture(path, bpq._jobs.FileOperations, token.ThrowIfCancellationRequested) ??
                        throw new IOException("The selected local item disappeared while its identity was checked.");
                    // The captured identity must exist, agree with the listed kind and not be a
                    // link. Otherwise the upload could send something other than the row the user
                    // marked.
                    if (review.Identity == null || review.Info.IsDirectory != source.IsContainer ||
                        review.Info.IsLink || (review.Info.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Source changed or has no stable identity. Esc, refresh, retry.");
                    capturedReviews.Add(source, review);
                    if (source.IsContainer)
                    {
                        FileTreeReview tree = FileTreeReview.Capture(path, bpq._jobs.FileOperations,
                            provider,
                            token.ThrowIfCancellationRequested,
                            remainingBytes, remaining, false);
                        // The tree's root entry must carry the same review as the one captured
                        // just above. This ties the tree to that same folder. An empty or null
                        // tree means the capture hit the budget or found an unsupported entry.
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
                // NamingSafe is always required. CreateDirectories is added only when folders is
                // set.
                var targetIdentity = targetProvider.CaptureDestinationIdentity(
                    draft.Target,
                    LanteZo.Core.Resources.LocationCapabilities.NamingSafe | (folders
                        ? LanteZo.Core.Resources.LocationCapabilities.CreateDirectories
                        : LanteZo.Core.Resources.LocationCapabilities.NamingSafe),
                    token);
                return (capturedReviews, capturedTrees, rows.ToArray(), targetIdentity);
            }

            internal MtpUploadMapping Mapping(string path, bool folder, long size)
            {
                // Each path becomes a '/'-separated path relative to the source folder. For
                // example, source C:\a and path C:\a\b\c.txt give "b/c.txt". A result of ".", ".."
                // or one starting "..\" means the entry is the folder itself or outside it, and is
                // refused.
                string relative = Path.GetRelativePath(draft.Source.Path, path);
                if (relative == "." || relative == ".." ||
                    relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new IOException("The selected tree escaped its reviewed source folder.");
                return new MtpUploadMapping(path, relative.Replace(Path.DirectorySeparatorChar, '/'), folder, size);
            }

            internal void bpt()
            {
                // The result is applied only if this review is still the live draft of the same
                // generation. Otherwise a slower earlier review could overwrite a newer one.
                if (bpq._disposed || !bpq.IsLive(Page.MtpUploadReview) ||
                    generation != bpq._mtpUploadGeneration || bpq._mtpUpload != draft)
                    return;
                draft.ReviewedSources = reviewed;
                draft.ReviewedTrees = trees;
                draft.Mappings = mappings;
                draft.TargetIdentity = identity;
                draft.Problem = problem;
                bpq.Changed?.Invoke();
            }
        }

        private sealed class cu
        {
            public LocalTerminalSession bqc;

            public PackReview review;
            internal void bqd(Job queued)
            {
                // TryAdd keeps the first origin if this job was already recorded.
                bqc._origins.TryAdd(queued, (review.Origin, review.Source, review.MarkRevision));
            }
        }

        private sealed class cv
        {

            public bool standalone;
            internal ArchiveChange bqe(ItemRef item) => new ArchiveChange(
                item.Kind == EntryKind.Folder ? ArchiveChangeKind.AddDirectory : ArchiveChangeKind.ReplaceFile,
                standalone ? "content" : item.Name,
                item.FileSystemPath);
        }
        private sealed partial class da<T>
        {
            public int started;

            public Func<T> check;

            public int finished;
            public LocalTerminalSession bqo;
            public string lane;
            public int token;

            public Task<T> task;

            public CancellationTokenSource deadline;

            public string path;

            public Action<T, LocalTerminalSession.LaneProblem> answered;
            public Action bqp;
            internal T bqq(CancellationToken _)
            {
                // Started and finished are written with Volatile so other threads can read them.
                // The finally block frees the lane even when the check throws.
                Volatile.Write(ref started, 1);
                try { return check(); }
                finally
                {
                    Volatile.Write(ref finished, 1);
                    // The lane-free delegate is created once and reused on later posts.
                    bqo._owner.TryPost(bqp ??= bqr);
                }
            }

            internal void bqr() => bqo.LaneFree(lane, token);
        }
}
