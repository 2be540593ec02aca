/*
 * Serves reads and captures over one subset of a grouped analysis dataset. Every public method
 * runs its work through `_owned`, which supplies the shared subset state. `state.Overview` splits
 * the two modes: in overview mode the rows are group categories, and otherwise they are member
 * rows. Capture, classify and range methods hold an explorer admission and run in small batches
 * through `AnalysisIo.Run`. Each batch stops at a record cap, a cost cap or about 20 ms. Their
 * results are stamped with the descriptor's session, epoch and revision.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    public sealed partial class Subset : IAsyncDisposable
    {
        /// <summary>
        /// Pages member rows through `state.ReadTable`, whose callback turns each source into its
        /// row and charge; the other two decoded outputs are discarded.
        /// </summary>
        public Task<AnalysisDatasetPage<AnalysisDatasetGroupRow>> ReadMemberRowsAsync(
            ulong offset = 0, int maximum = 128,
            AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true,
            CancellationToken cancellation = default) => _owned.RunAsync((state, token) =>
        {
            // Overview rows are group categories rather than members, so the read is refused
            // before any table access.
            if (state.Overview) throw new InvalidOperationException("This Other scope contains group categories. Choose a captured group before reading member rows.");
            return state.ReadTable(sort, offset, maximum, descending, (source, ct) =>
            {
                var row = state.Snapshot.ReadMemberRow(source, ct, out _, out _, out var charge);
                return (row, charge);
            }, token);
        }, cancellation);

        /// <summary>
        /// Pages charge events from the charges index, narrowed by a key prefix built from the
        /// group and, optionally, the owner path.
        /// </summary>
        public Task<AnalysisDatasetPage<AnalysisObjectCharge>> ReadChargesAsync(
            string? groupKey = null, ulong? ownerPath = null, ulong offset = 0,
            int maximum = 128, CancellationToken cancellation = default) =>
            _owned.RunAsync((state, token) =>
            {
                // Without an explicit key the subset's `ParentKey` is used, so a subset under a
                // parent group reads that group's charges by default.
                groupKey ??= ParentKey;
                // `RequireGroup` is called only to make sure the key resolves, and its result is
                // dropped; an owner path alone is rejected because the prefix always begins with a
                // group hash.
                if (groupKey is not null) _ = state.RequireGroup(groupKey, token);
                else if (ownerPath is not null) throw new InvalidOperationException("Choose a captured group before reading a particular owner's charges.");
                // Empty prefix means the whole index, group only means `Hash(groupKey)`, and group
                // plus owner means that hash joined with the owner path's number encoding.
                var prefix = groupKey is null ? Array.Empty<byte>() : ownerPath is null ? Hash(groupKey) : Join(Hash(groupKey), Number(ownerPath.Value));
                // Index positions start at 1, so the unfiltered range begins at 1 and covers every
                // entry.
                var range = prefix.Length == 0 ? new AnalysisIndexRange(1, state.Charges.Count) : state.Charges.PrefixRange(prefix, token);
                ValidatePage(offset, maximum, range.Count);
                var builder = ImmutableArray.CreateBuilder<AnalysisObjectCharge>();
                long decoded = 0;
                // Stops at the range end or at `maximum`; for example, a count of 300, offset 256
                // and maximum 128 reads 44 entries.
                while (offset + (ulong)builder.Count < range.Count && builder.Count < maximum)
                {
                    // The index entry's value points into the snapshot's charge store, which holds
                    // the encoded event.
                    var value = state.Snapshot.Charges.Read(state.Charges.Read(range.First + offset + (ulong)builder.Count, token).Value, token);
                    // Each entry is budgeted at three times its byte length plus 1024 against the
                    // running total; once `Fits` refuses, the page ends early with fewer rows.
                    if (!Fits(value.Length * 3L + 1024, ref decoded)) break;
                    // An event with no charge is treated as invalid data and ends the read with an
                    // exception.
                    builder.Add(DecodeEvent(value).Charge ?? throw Invalid());
                }
                // The page reports the caller's offset and the full range count, so callers can
                // page on from however many rows came back.
                return new AnalysisDatasetPage<AnalysisObjectCharge>(offset, range.Count, builder.ToImmutable());
            }, cancellation);

        /// <summary>
        /// These four wrappers choose all paths or included files only, and optionally one group
        /// inside an overview scope.
        /// </summary>
        public Task<AnalysisSelection> CaptureMembersAsync(int maximumPaths = 100_000, CancellationToken cancellation = default) =>
            CaptureAsync(false, maximumPaths, cancellation);

        public Task<AnalysisSelection> CaptureMatchingFilesAsync(int maximumPaths = 100_000, CancellationToken cancellation = default) =>
            CaptureAsync(true, maximumPaths, cancellation);

        public Task<AnalysisSelection> CaptureGroupMembersAsync(string groupKey, int maximumPaths = 100_000, CancellationToken cancellation = default) =>
            CaptureAsync(false, maximumPaths, cancellation, groupKey);

        public Task<AnalysisSelection> CaptureGroupMatchingFilesAsync(string groupKey, int maximumPaths = 100_000, CancellationToken cancellation = default) =>
            CaptureAsync(true, maximumPaths, cancellation, groupKey);

        private async Task<AnalysisSelection> CaptureAsync(bool filesOnly, int maximum, CancellationToken cancellation, string? groupKey = null)
        {
            // Caps a single capture at 100,000 path ids.
            if (maximum is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maximum));
            using var admission = AnalysisExplorerAdmission.Acquire();
            return await _owned.UseAsync(async state =>
            {
                AnalysisDatasetGroup? group = groupKey is null ? null : await AnalysisIo.Run(_io, _device, token => state.RequireGroup(groupKey, token), cancellation).ConfigureAwait(false);
                // Per-member group checks apply only when a group is named inside an overview
                // scope.
                bool narrow = state.Overview && group is not null;
                // Outside narrow mode the known totals already give the result size, so an
                // oversized capture fails before any scan.
                if (!narrow && (filesOnly ? LogicalTotals.Files : MemberPaths) > (ulong)maximum) throw new InvalidOperationException($"Refine this captured Other scope to at most {maximum:N0} real paths. No paths were added.");
                var ids = ImmutableArray.CreateBuilder<ulong>();
                ulong position = 1;
                while (position <= state.Members.Count)
                {
                    // Each `Run` processes one bounded batch, and the outer loop keeps going until
                    // every member position has been visited.
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        int records = 0;
                        long cost = 0;
                        var timer = Stopwatch.StartNew();
                        // The post-increment allows 512 records per batch, and the cost cap or 20
                        // ms timer can end a batch sooner.
                        while (position <= state.Members.Count && records++ < 512 && cost < 262_144)
                        {
                            token.ThrowIfCancellationRequested();
                            var entry = state.Members.Read(position++, token);
                            var node = state.Snapshot.Graph.ReadPathRow(entry.Value, token);
                            // Files must be included by policy, and for non-extension groups
                            // `HasMember` receives `true` as its third argument.
                            if ((!filesOnly || (node.Kind == AnalysisKind.File && node.IncludedByPolicy)) && (!narrow || state.Snapshot.HasMember(groupKey!, node.Id, group!.Kind != AnalysisGroupKind.Extension, token)))
                            {
                                // Hitting the limit mid-scan throws, so no partial selection is
                                // returned.
                                if (ids.Count == maximum) throw new InvalidOperationException($"Refine this captured Other selection to at most {maximum:N0} real paths. No paths were added.");
                                ids.Add(node.Id);
                            }
                            // Cost counts every visited node, kept or not, so heavily filtered
                            // scans still yield regularly.
                            cost += AnalysisIndexedFilter.Cost(node);
                            if (timer.ElapsedMilliseconds >= 20) break;
                        }
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
                cancellation.ThrowIfCancellationRequested();
                // Stamping the identity ties the selection to the dataset revision it was taken
                // from.
                var identity = Descriptor.Identity;
                return new AnalysisSelection(identity.SessionId, identity.Epoch, identity.Revision, ids.ToImmutable())
                {
                    Kind = filesOnly ? AnalysisSelectionKind.MatchingFiles : AnalysisSelectionKind.AllPaths,
                    ScopeSummary = "Captured grouped Other scope",
                    FilterSummary = Filter?.Request.Summary ?? "",
                };
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sorts each marked id into one of four places and tallies them in `AnalysisMarkCounter`,
        /// up to 512 marks per I/O batch.
        /// </summary>
        public async Task<AnalysisSelectionVisibility> ClassifyMarksAsync(ImmutableHashSet<ulong> marks, CancellationToken cancellation = default)
        {
            using var admission = AnalysisExplorerAdmission.Acquire();
            using var counter = new AnalysisMarkCounter(marks);
            return await _owned.UseAsync(async state =>
            {
                while (!counter.Complete)
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        int batches = 0;
                        var timer = Stopwatch.StartNew();
                        while (batches++ < 512 && counter.Next(out var value))
                        {
                            token.ThrowIfCancellationRequested();
                            var current = state.Snapshot.SelectionVisibility(value, token);
                            // A null result means the id is no longer a path, false means a filter
                            // hides it, and true with no member entry means it is visible outside
                            // this scope.
                            counter.Count(current is null ? AnalysisMarkPlace.NoLongerPath :
                                !current.Value ? AnalysisMarkPlace.Filtered :
                                state.Members.FindRange(Number(value), token).Count == 0 ? AnalysisMarkPlace.VisibleOutsideScope :
                                AnalysisMarkPlace.Visible);
                            if (timer.ElapsedMilliseconds >= 20) break;
                        }
                        return true;
                    }, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                return counter.Result(Descriptor.Identity);
            }).ConfigureAwait(false);
        }

        public async Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(
            ulong first, ulong last, AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true, CancellationToken cancellation = default)
        {
            // The range is inclusive and must lie within `Rows`, spanning at most 100,000 rows.
            if (first > last || last >= Rows || last - first >= 100_000) throw new ArgumentOutOfRangeException(nameof(first));
            using var admission = AnalysisExplorerAdmission.Acquire();
            return await _owned.UseAsync(async state =>
            {
                var ids = ImmutableArray.CreateBuilder<ulong>();
                ulong position = first;
                // Member ids are collected only in member mode, in pages of up to 128 rows that
                // move forward by `NextOffset`.
                if (!state.Overview)
                {
                    while (position <= last)
                    {
                        var page = await AnalysisIo.Run(_io, _device, token => state.ReadTable(sort, position, (int)Math.Min(128, last - position + 1), descending,
                            (source, ct) => { var row = state.Snapshot.ReadMemberRow(source, ct, out _, out _, out var charge); return (row, charge); }, token), cancellation).ConfigureAwait(false);
                        foreach (var row in page.Rows) ids.Add(row.Member.Path.Id);
                        position = page.NextOffset;
                    }
                }
                else if (!Enum.IsDefined(sort)) throw new ArgumentOutOfRangeException(nameof(sort));
                cancellation.ThrowIfCancellationRequested();
                var identity = Descriptor.Identity;
                // The last argument is `last - first + 1` for overview group rows and 0 for member
                // rows.
                return new AnalysisCapturedTableRange(new(identity.SessionId, identity.Epoch, identity.Revision, ids.ToImmutable())
                {
                    ScopeSummary = state.Overview ? "Captured Other accounting group rows; members not expanded" : "Captured Other group member rows",
                }, first, last, state.Overview ? last - first + 1 : 0);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposing the subset disposes the state it owns.
        /// </summary>
        public ValueTask DisposeAsync() => _owned.DisposeAsync();
    }
}
