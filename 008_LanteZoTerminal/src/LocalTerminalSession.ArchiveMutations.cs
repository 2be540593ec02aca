/*
 * Draws the review screen for copying local roots to a device, and runs the review that packs
 * marked local files and folders into a new archive. OpenPackReview checks the panels and the
 * selection, snapshots both panels' locations, generations and the mark revision into a
 * PackReview, seeds the name field, and calls ProbePack. ProbePack validates the name at once,
 * then starts ProbePackAsync, which waits briefly and then captures destination and source state
 * on a worker. That result is posted back and applied only if the same review and probe generation
 * are still current. On Enter, PackReviewKey rechecks everything under the _admission lock before
 * it submits the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal
{
    internal sealed partial class LocalTerminalSession
    {
        /// <summary>
        /// Lays out a fixed header in rows 0–5, a scrollable body from row 6, and four footer rows
        /// at the bottom. F3 switches the body between a list of items and the full source and
        /// destination paths of one item.
        /// </summary>
        private void DrawMtpUploadReview(TerminalFrame frame)
        {
            MtpUploadDraft? review = _mtpUpload;
            if (review is null) return;
            frame.Put(0, 0, "=^.^=  COPY / TO DEVICE  " + Many(review.EffectiveCount, "root"),
                true, null, FrameTone.Accent);
            frame.Put(2, 0, "From " + TerminalText.TailCell(TerminalText.PathEvidence(review.Source.Path),
                Math.Max(12, _width - 6)));
            string destinationBase = ShownDevicePath(review.Target, review.TargetListing.Provider);
            frame.Put(3, 0, "To   " + TerminalText.TailCell(destinationBase,
                Math.Max(12, _width - 6)), tone: FrameTone.Target);
            // Once mappings exist, sums only non-folder rows with a positive size. Before that, it
            // falls back to the first EffectiveCount roots. For example, with no mappings, roots
            // sized 10, -1 and 5, and EffectiveCount 2, the total is 10.
            long bytes = review.Mappings?
                .Where(row => !row.Folder && row.Size > 0).Sum(row => row.Size) ??
                review.Roots.Take(review.EffectiveCount).Where(item => item.Size > 0).Sum(item => item.Size);
            frame.Put(4, 0, $"Selected {Many(review.EffectiveCount, "root")} · " +
                $"{Many(review.Mappings?.Length ?? 0, "reviewed item")} · " +
                TerminalText.Bytes(bytes) + ".", tone: FrameTone.Mark);
            // Roots hidden by the panel filter. The F4 line reports whether they are counted in or
            // left out.
            int hiddenRoots = review.Roots.Length - review.VisibleRoots;
            frame.Put(5, 0, hiddenRoots == 0
                ? "All selected roots are visible."
                : $"F4 Hidden marks {(review.IncludeHidden ? "IN" : "OUT")} · {UiCount(hiddenRoots)} hidden by filter",
                tone: hiddenRoots == 0 ? FrameTone.Muted : FrameTone.Mark);

            // Leaves room for the header and footer, with at least one body row on a tiny
            // terminal. A height of 30 gives 18 rows, drawn at rows 6 to 23.
            int rows = Math.Max(1, _height - 12);
            MtpUploadMapping[]? mappings = review.Mappings;
            // Counts reviewed mappings once they exist, otherwise the effective roots. The index
            // is clamped because that count can change between frames; a count of 0 pins it to 0.
            int count = mappings?.Length ?? review.EffectiveCount;
            review.Index = Math.Clamp(review.Index, 0, Math.Max(0, count - 1));
            string hint;
            if (review.Details && count > 0)
            {
                MtpUploadMapping row = mappings?[review.Index] ?? new MtpUploadMapping(
                    review.Roots[review.Index].FileSystemPath ?? "", review.Roots[review.Index].Name,
                    review.Roots[review.Index].IsContainer, review.Roots[review.Index].Size);
                // The detail text is built as one list so it can scroll. The destination joins the
                // device base path and the relative member path with backslashes.
                List<(string Text, FrameTone Tone)> lines =
                [
                    (row.Folder
                        ? $"Folder {UiCount(review.Index + 1)}/{UiCount(count)} · reviewed membership"
                        : $"File {UiCount(review.Index + 1)}/{UiCount(count)} · {UiCount(row.Size)} listed bytes",
                    FrameTone.Mark),
                    ("SOURCE · exact local " + (row.Folder ? "folder" : "file"), FrameTone.Muted),
                    .. TerminalText.Wrap(TerminalText.PathEvidence(row.Source), _width - 2)
                        .Select(line => (line, FrameTone.Default)),
                    ("DESTINATION · proposed device item", FrameTone.Muted),
                    .. TerminalText.Wrap(destinationBase + "\\" + TerminalText.MemberPathEvidence(row.Relative, '\\'), _width - 2)
                        .Select(line => (line, FrameTone.Target))
                ];
                // Clamps the scroll so the last page stays full. With 10 lines and 4 rows, the
                // largest offset is 6.
                review.DetailOffset = Math.Clamp(review.DetailOffset, 0,
                    Math.Max(0, lines.Count - rows));
                for (int i = 0; i < rows && i + review.DetailOffset < lines.Count; i++)
                {
                    (string text, FrameTone tone) = lines[i + review.DetailOffset];
                    frame.Put(6 + i, 2, text, limit: _width - 2, tone: tone);
                }
                string item = "Item " + UiCount(review.Index + 1) + "/" + UiCount(count);
                hint = FitKeys(_width, [
                    $"{item}   Up/Down PgUp/PgDn Scroll   Left/Right Item   F3 List",
                    $"{item}  Up/Down Scroll  Left/Right Item  F3 List",
                    $"{item}  Up/Down  Left/Right  F3 List"
                ]);
            }
            else
            {
                // Clamps the list scroll, then moves it so the selected row stays visible. With 5
                // rows, Index 7 and Offset 0, Offset becomes 3, so item 7 is the last visible row.
                review.Offset = Math.Clamp(review.Offset, 0, Math.Max(0, count - rows));
                if (review.Index < review.Offset) review.Offset = review.Index;
                if (review.Index >= review.Offset + rows) review.Offset = review.Index - rows + 1;
                for (int i = 0; i < rows && i + review.Offset < count; i++)
                {
                    int index = i + review.Offset;
                    string marker = index == review.Index ? "> " : "  ";
                    string number = marker + UiCount(index + 1) + ". ";
                    // Shows the root's name before review. After review it shows each mapped
                    // source relative to the source folder.
                    string text = mappings is null
                        ? review.Roots[index].Name
                        : Path.GetRelativePath(review.Source.Path, mappings[index].Source);
                    frame.Put(6 + i, 0, number + TerminalText.TailCell(TerminalText.PathEvidence(text),
                        _width - TerminalText.Width(number)),
                        tone: index == review.Index ? FrameTone.Mark : FrameTone.Default);
                }
                hint = count == 0 ? "No visible roots. F4 includes hidden marks."
                    : $"Items {UiCount(review.Offset + 1)}-{UiCount(Math.Min(count, review.Offset + rows))}/{UiCount(count)}   Up/Down Select   F3 Full paths";
            }
            // The conflict policy line changes when folders are part of the upload, because
            // folders merge instead of being skipped.
            frame.Put(_height - 4, 0, review.EffectiveFolders
                ? "Files SKIP · folders MERGE · local kept · no Trash/Undo"
                : FitKeys(_width, [
                    "Existing names SKIP. Local sources stay; no device Trash or Undo.",
                    "Existing names SKIP · local kept · no Trash/Undo"
                ]), tone: FrameTone.Warning);
            frame.Put(_height - 3, 0, hint, tone: FrameTone.Muted);
            // While the draft is still current, shows its stored problem. Otherwise shows why the
            // upload is no longer available.
            string? problem = MtpUploadCurrent(review)
                ? review.Problem : MtpUploadUnavailableReason(review);
            // With no problem but some reviewed piece still missing, the status reads as still
            // checking.
            frame.Put(_height - 2, 0, TerminalText.Evidence(problem ??
                (review.ReviewedSources is null || review.ReviewedTrees is null ||
                    review.Mappings is null || review.TargetIdentity is null
                    ? "Checking local tree, bytes and device folder access…"
                    : FitKeys(_width, ["Ready. Reviewed paths and device folder are rechecked before upload.",
                        "Ready. Paths and device folder are rechecked before upload."]))),
                tone: problem is null ? FrameTone.Accent : FrameTone.Error);
            // Copy and queue keys are offered only when there is no problem, at least one
            // effective root, every reviewed piece is present, and CanAccept holds.
            frame.Put(_height - 1, 0, DetailsKeys(review.Details && count > 0, problem is null &&
                review.EffectiveCount > 0 && review.ReviewedSources is not null &&
                review.ReviewedTrees is not null && review.Mappings is not null &&
                review.TargetIdentity is not null && CanAccept
                    ? FitKeys(_width, hiddenRoots > 0
                        ? ["Enter Copy  F9 Queue  F3 Paths  F4 Hidden  Esc Cancel",
                            "Enter Copy  F9 Queue  F4 Hidden  Esc Cancel"]
                        : ["Enter Copy  F9 Queue  F3 Paths  Esc Cancel",
                            "Enter Copy  F9 Queue  Esc Cancel"])
                    : hiddenRoots > 0 ? "Copy unavailable   F4 Hidden   Esc Cancel"
                    : "Copy unavailable   Esc Cancel"), tone: FrameTone.Accent);
        }

        /// <summary>
        /// True only if this review is still the open one on a live page. Both panels must be the
        /// same objects at the same locations and generations, the marks unchanged, and both Ready
        /// with no refresh or issues running. Any panel change in between makes Enter refuse.
        /// </summary>
        private bool PackReviewCurrent(PackReview review) =>
            ReferenceEquals(_pack, review) && IsLive(Page.PackReview) &&
            ReferenceEquals(Active, review.Origin) && Active.Location == review.Source &&
            Active.Generation == review.SourceGeneration &&
            Active.MarkRevision == review.MarkRevision && Active.State == ListingState.Ready &&
            !Active.IsRefreshing && Active.Issues.Count == 0 &&
            ReferenceEquals(Target, review.Target) && Target.Location == review.Destination &&
            Target.Generation == review.TargetGeneration && Target.State == ListingState.Ready &&
            !Target.IsRefreshing && Target.Issues.Count == 0;

        /// <summary>
        /// The parameterless form is the entry point and the callback handed to WaitForListing, so
        /// it restarts the checks from the beginning.
        /// </summary>
        private void OpenPackReview()
        {
            OpenPackReview(targetChecked: false);
        }

        private void OpenPackReview(bool targetChecked)
        {
            if (ExitPending()) return;
            if (WaitForListing(OpenPackReview)) return;
            if (InArchive(Active))
            {
                _status = "Pack local files and folders; leave this archive first.";
                return;
            }
            if (Active.Location is not { IsFileSystem: true } ||
                Target.Location is not { IsFileSystem: true })
            {
                _status = "Pack into an ordinary folder in the TARGET panel.";
                return;
            }
            // The first pass only asks whether the target path is allowed. WhenPanelPathAllowed
            // re-enters with targetChecked true, and the rest of the checks run then.
            if (!targetChecked)
            {
                WhenPanelPathAllowed(Target.Location!.Path, () => OpenPackReview(true),
                    "Pack into an ordinary folder in the TARGET panel.");
                return;
            }
            // Caps a single review at 4,096 marked roots.
            if (Active.MarkedCount > 4096)
            {
                _status = "Pack review accepts up to 4,096 marked roots at once. Narrow the marks and retry.";
                return;
            }
            ItemRef[] sources;
            // The selection may be disposable. It is copied to an array and then disposed even if
            // the copy throws.
            IReadOnlyList<ItemRef> selection = Active.GetSelection();
            try
            {
                sources = selection.ToArray();
            }
            finally
            {
                (selection as IDisposable)?.Dispose();
            }
            if (sources.Length == 0)
            {
                _status = "Mark or focus local files and folders to pack.";
                return;
            }
            // Accepts only plain files and directories that have a file-system path; reparse
            // points are refused.
            if (sources.Any(item => item.Kind is not (EntryKind.File or EntryKind.Directory) ||
                    item.Flags.HasFlag(EntryFlags.Reparse) || item.FileSystemPath is null))
            {
                _status = "Pack ordinary files and folders; a link or special item is selected.";
                return;
            }
            // Each root becomes a top-level archive entry under its own name, so two roots with
            // the same ordinal name would collide.
            if (sources.Select(item => item.Name).Distinct(StringComparer.Ordinal).Count() != sources.Length)
            {
                _status = "Two selected roots have the same name; pack them from their own folders.";
                return;
            }
            Location source = Active.Location!, destination = Target.Location!;
            // Records both panels' generations and the mark revision so PackReviewCurrent can spot
            // later changes.
            PackReview review = _pack = new PackReview(sources, Active, source,
                Active.Generation, Active.MarkRevision, Target, destination, Target.Generation);
            // Picks the default stem. A single folder keeps its name, a single file drops its
            // extension, and several roots take the source folder's name. For example, report.txt
            // gives report plus the format suffix.
            string stem = sources.Length == 1
                ? sources[0].IsContainer ? sources[0].Name : NameParts.GetStem(sources[0].Name)
                : Path.GetFileName(Path.TrimEndingDirectorySeparator(source.Path));
            if (string.IsNullOrEmpty(stem)) stem = "archive";
            string defaultName = stem + review.Format.Suffix;
            // Falls back to archive plus the suffix when the proposed name would exceed 255 UTF-8
            // bytes.
            if (Encoding.UTF8.GetByteCount(defaultName) > 255) defaultName = "archive" + review.Format.Suffix;
            // The last argument is the name's length without the format suffix.
            _field.Set(defaultName, 255, 0, defaultName.Length - review.Format.Suffix.Length);
            _page = Page.PackReview;
            ProbePack();
        }

        /// <summary>
        /// Each call cancels any running probe and clears the previous result. It then validates
        /// the name synchronously; the first failing check sets the problem, and no async work
        /// starts.
        /// </summary>
        private void ProbePack()
        {
            PackReview? review = _pack;
            if (review is null) return;
            CancelPackProbe(review);
            // Raising the generation makes results from older probes drop out when they are posted
            // back.
            int generation = ++review.ProbeGeneration;
            review.Probe = null; review.Problem = null; review.StatusOffset = 0;
            string name = FieldText;
            string? problem = PathUtil.ValidateNewName(name) ?? TerminalText.ControlNameProblem(name);
            if (problem is null && Encoding.UTF8.GetByteCount(name) > 255)
                problem = "This archive name exceeds 255 UTF-8 bytes.";
            if (problem is null && !name.EndsWith(review.Format.Suffix, StringComparison.OrdinalIgnoreCase))
                problem = "This format needs a filename ending in " + review.Format.Suffix + ".";
            // Standalone compression formats hold exactly one ordinary file, so a folder or
            // several roots are refused.
            if (problem is null && ArchiveStandalone.IsStandalone(review.Format.Profile.Format) &&
                (review.Sources.Length != 1 || review.Sources[0].Kind != EntryKind.File))
                problem = "A compressed file holds exactly one ordinary file. Choose TAR + compression for several roots or a folder.";
            // A standalone format with a .tar-style double suffix is refused, since that name
            // belongs to the TAR-plus-compression choice.
            if (problem is null && ArchiveStandalone.IsStandalone(review.Format.Profile.Format) &&
                name.EndsWith(".tar" + review.Format.Suffix, StringComparison.OrdinalIgnoreCase))
                problem = "That name describes a TAR archive. Choose TAR + compression for a .tar" +
                    review.Format.Suffix + " file.";
            if (problem is not null) { review.Problem = problem; return; }
            string path = Path.Join(review.Destination.Path, name);
            // Refuses an archive path that is the same as, or inside, any source being packed.
            if (review.Sources.Any(item => PathUtil.IsSameOrUnder(path, item.FileSystemPath)))
            { review.Problem = "The archive cannot be created inside a folder being packed."; return; }
            // The token source is stored so a later probe or closing the review can cancel this
            // one.
            CancellationTokenSource stop = review.ProbeStop = new CancellationTokenSource();
            // Fire-and-forget call; its only output is the posted callback in ProbePackAsync.
            _ = ProbePackAsync(review, generation, path, review.Format.Profile, stop);
        }

        private async Task ProbePackAsync(PackReview review, int generation, string path,
            ArchiveWriteProfile profile, CancellationTokenSource stop)
        {
            PackProbe? probe = null;
            string? problem = null;
            try
            {
                // Waits 100 ms first, so quick typing cancels a probe before any file-system work
                // starts.
                await Task.Delay(100, stop.Token).ConfigureAwait(false);
                probe = await Task.Run(() =>
                {
                    stop.Token.ThrowIfCancellationRequested();
                    // A path refusal is thrown as IOException so it ends up as the shown problem.
                    string? refusal = _paths.Refusal(path);
                    if (refusal is not null) throw new IOException(refusal);
                    // Snapshots the destination folder. Enter compares against this snapshot to
                    // detect changes.
                    DestinationPathReview folder = DestinationPathReview.Capture(review.Destination.Path,
                        _jobs.FileOperations, stop.Token.ThrowIfCancellationRequested);
                    Dictionary<string, SourcePathReview> reviewed = new(StringComparer.Ordinal);
                    foreach (ItemRef item in review.Sources)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        string? sourcePath = item.FileSystemPath;
                        // Every source must still match the metadata it was listed with, still
                        // exist, and keep its file or folder type.
                        if (sourcePath is null || !SourcePathReview.MatchesSelectionMetadata(
                                item, _jobs.FileOperations))
                            throw new IOException("A selected source changed since it was listed. Refresh it and review again.");
                        SourcePathReview source = SourcePathReview.Capture(sourcePath,
                            _jobs.FileOperations, stop.Token.ThrowIfCancellationRequested)
                            ?? throw new IOException("A selected source disappeared. Refresh it and review again.");
                        if (source.Info.IsDirectory != item.IsContainer)
                            throw new IOException("A selected source changed type. Refresh it and review again.");
                        // The key is the full path without a trailing separator; Enter looks
                        // sources up with the same normalization. A duplicate key makes Add throw
                        // ArgumentException, which is reported as a problem.
                        reviewed.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath)), source);
                    }
                    if (_jobs.FileOperations.TryGetInfo(path) is not null)
                        throw new IOException("That archive name already exists. Choose a new name before packing.");
                    (bool enabled, string? reason) = ArchiveMutationHost.Availability(_jobs, new ArchivePlan(
                        path, null, [], CompressionLevel.Optimal, false, profile), false);
                    stop.Token.ThrowIfCancellationRequested();
                    return new PackProbe(path, folder, reviewed, enabled, reason);
                }, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or
                ArgumentException or NotSupportedException) { problem = caught.Message; }
            finally
            {
                // The finally block also runs after cancellation, posting null results. The result
                // is applied only if this review, this generation and the page are all still
                // current. Otherwise it is discarded, and the token source is disposed either way;
                // stop.Dispose is also given to TryPost as its second argument.
                _owner.TryPost(() =>
                {
                    if (ReferenceEquals(_pack, review) && review.ProbeGeneration == generation &&
                        IsLive(Page.PackReview))
                    {
                        review.Probe = probe; review.Problem = problem;
                        // ProbeStop is cleared only if it still refers to this probe's token
                        // source, so a newer probe's source is left alone.
                        if (ReferenceEquals(review.ProbeStop, stop)) review.ProbeStop = null;
                        Changed?.Invoke();
                    }
                    stop.Dispose();
                }, stop.Dispose);
            }
        }

        /// <summary>
        /// Dispatch order matters. Escape and F3 come first, then the details-mode keys, status
        /// scrolling, F2, and Enter. Any other key edits the name and probes again only if the text
        /// changed.
        /// </summary>
        private void PackReviewKey(KeyChord key, string? text)
        {
            PackReview? review = _pack;
            if (review is null)
            {
                ClosePage(Page.PackReview, Page.Panels);
                return;
            }
            // Escape first leaves the details view, and only a second press closes the review.
            if (key == new KeyChord("Escape"))
            {
                if (review.Details)
                {
                    review.Details = false;
                    return;
                }
                ClosePackReview();
                return;
            }
            if (key == new KeyChord("F3"))
            {
                review.Details = !review.Details;
                review.DetailOffset = 0;
                return;
            }
            if (review.Details)
            {
                // Left and Right move between sources and reset the detail scroll. Down and
                // PageDown add to the offset with no upper bound here.
                if (key == new KeyChord("Left"))
                { review.InspectIndex = Math.Max(0, review.InspectIndex - 1); review.DetailOffset = 0; return; }
                if (key == new KeyChord("Right"))
                { review.InspectIndex = Math.Min(review.Sources.Length - 1, review.InspectIndex + 1); review.DetailOffset = 0; return; }
                if (key == new KeyChord("Up")) review.DetailOffset = Math.Max(0, review.DetailOffset - 1);
                else if (key == new KeyChord("Down")) review.DetailOffset++;
                else if (key == new KeyChord("PageUp")) review.DetailOffset = Math.Max(0, review.DetailOffset - 4);
                else if (key == new KeyChord("PageDown")) review.DetailOffset += 4;
                else if (key == new KeyChord("Enter")) review.Details = false;
                return;
            }
            if (key == new KeyChord("PageDown"))
            {
                review.StatusOffset += 3;
                return;
            }
            if (key == new KeyChord("PageUp"))
            {
                review.StatusOffset = Math.Max(0, review.StatusOffset - 3);
                return;
            }
            // Cycles formats with wraparound and swaps the suffix. For a single file, moving into
            // a standalone format keeps the file's full name, and moving out drops its extension.
            // For example, notes.txt gives notes.txt plus the new suffix, and then notes on the
            // way back.
            if (key == new KeyChord("F2"))
            {
                string current = FieldText, oldSuffix = review.Format.Suffix;
                bool wasStandalone = ArchiveStandalone.IsStandalone(review.Format.Profile.Format);
                review.FormatIndex = (review.FormatIndex + 1) % PackFormats.Length;
                bool standalone = ArchiveStandalone.IsStandalone(review.Format.Profile.Format);
                string raw = current.EndsWith(oldSuffix, StringComparison.OrdinalIgnoreCase)
                    ? current[..^oldSuffix.Length] : current;
                if (review.Sources is [{ Kind: EntryKind.File } fileSource])
                {
                    if (standalone && !wasStandalone) raw = fileSource.Name;
                    else if (wasStandalone && !standalone) raw = NameParts.GetStem(fileSource.Name);
                }
                _field.Set(raw + review.Format.Suffix, 255, 0, 0);
                ProbePack();
                return;
            }
            if (key == new KeyChord("Enter"))
            {
                // When acceptance is blocked, only sets the size-blocked flag and submits nothing.
                if (!CanAccept)
                {
                    _sizeBlockedApproval = true;
                    return;
                }
                PackProbe? probe = review.Probe;
                // No probe result yet, so Enter just shows the checking message unless a problem
                // is already shown.
                if (probe is null)
                {
                    review.Problem ??= "Checking this archive target" + TerminalGlyphs.Ellipsis;
                    return;
                }
                if (!probe.Available)
                {
                    review.Problem = probe.Reason ?? "This archive writer is unavailable here.";
                    return;
                }
                // Holding _admission, rechecks the exit state, panel currency, destination folder,
                // name and every source. The job is submitted only after all of these pass.
                lock (_admission)
                {
                    if (_exitWhenIdle || _foregroundLost) return;
                    if (!PackReviewCurrent(review))
                    {
                        review.Problem = "A panel or selection changed; press Esc and review again.";
                        return;
                    }
                    try
                    {
                        // Compares the destination folder with the probe's snapshot, passing a
                        // no-op cancellation check.
                        if (!probe.Folder.Matches(_jobs.FileOperations, () => { }))
                        {
                            review.Problem = "The destination folder changed; press Esc and review again.";
                            return;
                        }
                        if (_jobs.FileOperations.TryGetInfo(probe.Path) is not null)
                        {
                            review.Problem = "That archive name now exists. Choose a new name.";
                            return;
                        }
                        bool standalone = ArchiveStandalone.IsStandalone(review.Format.Profile.Format);
                        // Converts each source into an archive change. Standalone formats turn no
                        // folder into a directory entry, so a folder here throws.
                        ArchiveChange[] changes = review.Sources.Select(item =>
                        {
                            bool folder = item.Kind == EntryKind.Directory && !standalone;
                            if (item.Kind is not EntryKind.File and not EntryKind.Directory ||
                                !folder && item.Kind == EntryKind.Directory ||
                                item.Flags.HasFlag(EntryFlags.Reparse) || item.FileSystemPath is null)
                                throw new IOException("Archive contents must be ordinary local files or folders.");
                            // Looks up the probe snapshot with the same path normalization and
                            // requires the source to still match it.
                            if (!probe.ExpectedRoots.TryGetValue(Path.TrimEndingDirectorySeparator(
                                    Path.GetFullPath(item.FileSystemPath)), out SourcePathReview? reviewed) ||
                                !reviewed.Matches(item.FileSystemPath, _jobs.FileOperations))
                                throw new IOException("A source was added outside the reviewed selection.");
                            return new ArchiveChange(folder ? ArchiveChangeKind.AddDirectory : ArchiveChangeKind.AddFile,
                                item.Name, item.FileSystemPath);
                        }).ToArray();
                        // The plan carries the expected roots, and availability is checked again
                        // for this real plan.
                        ArchivePlan plan = ArchiveMutationHost.PlanNew(probe.Path, changes,
                            review.Format.Profile, probe.ExpectedRoots);
                        (bool enabled, string? reason) = ArchiveMutationHost.Availability(_jobs, plan, true);
                        if (!enabled)
                        {
                            review.Problem = reason ?? "This archive writer is unavailable here.";
                            return;
                        }
                        // The callback records each accepted job's origin panel, location and mark
                        // revision.
                        Job job = ArchiveMutationHost.Submit(_jobs, plan,
                            "Create " + review.Format.Name + " archive " + Path.GetFileName(probe.Path),
                            accepted => _origins.TryAdd(accepted, (review.Origin, review.Source, review.MarkRevision)));
                        StatusEvidence(job.ShortId + " packs " + Many(changes.Length, "root") +
                            " into " + TerminalText.PathEvidence(probe.Path) + ". F12 shows it.");
                        ClosePackReview();
                    }
                    catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or
                        ArgumentException or InvalidOperationException)
                    {
                        review.Problem = caught.Message;
                    }
                }
                return;
            }
            // All other keys edit the name field.
            string before = FieldText;
            Edit(key, text);
            if (FieldText != before) ProbePack();
        }

        /// <summary>
        /// Cancels any running probe before dropping the review and returning to the panels.
        /// </summary>
        private void ClosePackReview()
        {
            PackReview? review = _pack;
            if (review is not null) CancelPackProbe(review);
            _pack = null;
            ClosePage(Page.PackReview, Page.Panels);
        }

        /// <summary>
        /// Clears ProbeStop before cancelling. ObjectDisposedException is ignored because the
        /// posted probe callback may already have disposed the token source.
        /// </summary>
        private static void CancelPackProbe(PackReview review)
        {
            CancellationTokenSource? stop = review.ProbeStop;
            review.ProbeStop = null;
            try { stop?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
