/*
 * A resumable state machine that projects graph paths and charge rows into grouped events, then
 * folds them into per-group summaries and placements. EmitStep is called repeatedly, each call
 * doing one bounded unit of work and returning a cost estimate, and it appends member, charge and
 * reference events to three writers. SealEvents turns those writers into record sets; EventEntries
 * supplies sort keys for each set, and SetEventIndex stores the sorted indexes that come back.
 * FoldStep then merges the three indexes in key order, writing summaries and placements until
 * Folded is set, after which SealSummaries captures them for Group and ReadGeometry to read.
 */
namespace LanteZo.Core.Analysis;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;

/// <summary>Captures bounded authority projection relations for small-scope fact-integrity grouping.</summary>
public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable {
	private sealed partial class State : IAnalysisScratchOwned, IDisposable {
		/// <summary>
		/// Each call advances _stage by at most one step, so work can be interleaved with other
		/// steps and cancelled between calls. Once Done is reached, a further call falls to the
		/// default branch and throws.
		/// </summary>
		internal long EmitStep(AnalysisObjectChargeIndex.State source, CancellationToken token) {
			switch (_stage) {
				case BuildStage.Paths: {
					// Source paths are sole authority. Label every file once, then emit only linked members and their precise charges.
					if (_path > Graph.Count(0)) { _stage = BuildStage.Charges; return 1; }
					// The post-increment means the next call reads the following row; rows up to
					// and including Graph.Count(0) are visited.
					_pendingPath = Graph.ReadPathRow(_path++, token);
					long cost = AnalysisIndexedFilter.Cost(_pendingPath);
					// Only policy-included files that the query matches, or every such file when
					// there is no query, get a member event; all other rows are dropped but still
					// return their filter cost.
					if (_pendingPath.Kind == AnalysisKind.File && _pendingPath.IncludedByPolicy && (source.Query is null || source.Query.Matches(_pendingPath.Id, token))) { _stage = BuildStage.Member; return cost; }
					_pendingPath = null; return cost;
				}
				case BuildStage.Member: {
					var target = Object(_pendingPath!.ObjectId, token);
					// The logical length comes from the target object, or is Missing(Unsupported)
					// when the object is absent; member events carry no charge, and the context
					// flag is false without a query.
					byte[] value = AnalysisDatasetGrouping.EncodeEvent(new Event(Classify(_pendingPath, target), AnalysisGroupKind.Entries, EventKind.Member, _pendingPath.Id, target?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), null, source.Query?.IsContext(_pendingPath.Id, token) ?? false));
					_memberWriter.Append(value, token);
					_pendingPath = null; _stage = BuildStage.Paths;
					// Cost grows with the encoded size, for example a 100-byte event costs 1024 +
					// 300 = 1324.
					return 1024 + value.Length * 3L;
				}
				case BuildStage.Charges: {
					// As with paths, charge indexes up to and including source.Count are read
					// before the stage moves to Done.
					if (_charge > source.Count) { _stage = BuildStage.Done; return 1; }
					_current = source.Read(_charge++, token, out long cost);
					// With an incompatible totals basis, charges with known measurements are
					// skipped outright, so only unknown measurements reach the events.
					if (!Totals.CompatibleBasis && _current.Measurement.IsKnown) return cost;
					// Directory self-charges are placed at the parent, shared charges at path
					// zero, and the rest at their representative path; EmitCharge repeats this
					// formula and must stay in step with it.
					ulong path = _current.DirectorySelf ? _current.ParentId : _current.Shared ? 0 : _current.RepresentativePathId;
					// Consecutive charges that match the last emitted one on object, shared flag,
					// directory flag and path reuse its definition and kind, skipping
					// classification and the alias scan.
					if (_cachedDefinition is not null && _cachedObject == _current.ObjectId && _cachedShared == _current.Shared && _cachedDirectory == _current.DirectorySelf && _cachedPath == path) {
						_definition = _cachedDefinition; _kind = _cachedKind; _stage = BuildStage.EmitCharge; return cost;
					}
					if (_current.DirectorySelf) { _definition = AnalysisGroupingRules.Directory; _kind = AnalysisGroupKind.DirectoryAllocation; _stage = BuildStage.DirectoryReference; }
					else if (!_current.Shared) _stage = BuildStage.SinglePath;
					else {
						var target = Object(_current.ObjectId, token) ?? throw Invalid();
						// Shared charges scan every object with the same identity, first to
						// classify all their aliases and possibly again to write references, so
						// the scan cursors and flags are reset here.
						_objects = Graph.Find(6, AnalysisGraphKeys.ObjectIdentity(target), false, token);
						_objectAt = _aliasAt = _seenAliases = 0;
						_first = null; _cross = _referencesPass = false; _aliasObject = null;
						_stage = BuildStage.AliasObjects;
					}
					return cost;
				}
				case BuildStage.SinglePath:
					_pendingPath = Graph.ReadPath(_current!.RepresentativePathId, token); _stage = BuildStage.SingleClassify;
					return AnalysisIndexedFilter.Cost(_pendingPath);
				case BuildStage.SingleClassify: {
					// The object is loaded only when grouping by modified age and the path row has
					// no times; otherwise Classify receives null.
					var target = Dimension == AnalysisGroupingDimension.ModifiedAge && _pendingPath!.Times is null ? Object(_pendingPath.ObjectId, token) : null;
					_definition = Classify(_pendingPath!, target); _kind = AnalysisGroupKind.Entries; _pendingPath = null; _stage = BuildStage.EmitCharge;
					return 1024 + _definition.Value.Length * 2L;
				}
				case BuildStage.AliasObjects:
					// The object range is walked once to classify aliases and, only when they
					// disagree, a second time with _referencesPass set to write reference events.
					if (_objectAt == _objects.Count) {
						if (!_referencesPass) {
							// The number of classified aliases must equal the charge's
							// ObservedAliases, and at least one must exist, or the projection is
							// rejected.
							if (_seenAliases != _current!.ObservedAliases || _first is null) throw Invalid();
							// If every alias classifies to the same value the charge joins that
							// group as an ordinary entry; otherwise it is charged to the shared
							// group as SharedAcrossGroups.
							_definition = _cross ? AnalysisGroupingRules.Shared : _first;
							_kind = _cross ? AnalysisGroupKind.SharedAcrossGroups : AnalysisGroupKind.Entries;
							if (_cross) { _objectAt = _aliasAt = 0; _referencesPass = true; _aliasObject = null; return 1; }
						}
						// Reached after a non-cross first pass or after the reference pass
						// completes.
						_aliasObject = null; _stage = BuildStage.EmitCharge; return 1;
					}
					// Index 6 maps positions in the identity range to object ids.
					_aliasObject = Graph.ReadObject(Graph.ReadIndex(6, _objects.First + _objectAt++, token).Value, token);
					_aliases = Graph.Aliases(_aliasObject.Id, token); _aliasAt = 0; _stage = BuildStage.AliasPaths;
					return 1024 + _aliasObject.Id.Length * 2L + (_aliasObject.VersionEvidence?.Length ?? 0) * 2L;
				case BuildStage.AliasPaths: {
					// When an object's aliases are exhausted, control returns to AliasObjects for
					// the next object.
					if (_aliasAt == _aliases.Count) { _stage = BuildStage.AliasObjects; return 1; }
					_pendingPath = Graph.ReadPathRow(Graph.ReadIndex(2, _aliases.First + _aliasAt++, token).Value, token);
					long cost = AnalysisIndexedFilter.Cost(_pendingPath);
					// Non-file and policy-excluded aliases are skipped in both passes and are not
					// counted toward _seenAliases.
					if (_pendingPath.Kind != AnalysisKind.File || !_pendingPath.IncludedByPolicy) { _pendingPath = null; return cost; }
					if (_referencesPass) {
						// In the reference pass each matching alias gets a reference event under
						// the shared definition, so the group can list the paths the shared charge
						// touches.
						if (source.Query is null || source.Query.Matches(_pendingPath.Id, token))
							_referenceWriter.Append(AnalysisDatasetGrouping.EncodeEvent(new Event(_definition!, _kind, EventKind.Reference, _pendingPath.Id, _aliasObject?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), null, false)), token);
						_pendingPath = null;
					} else _stage = BuildStage.ClassifyAlias;
					return cost;
				}
				case BuildStage.ClassifyAlias: {
					var definition = Classify(_pendingPath!, _aliasObject);
					_seenAliases++;
					// _cross turns on at the first disagreement, for example alias values A, A, B
					// set it on the third alias and it stays set.
					if (_first is null) _first = definition; else if (_first.Value != definition.Value) _cross = true;
					_pendingPath = null; _stage = BuildStage.AliasPaths;
					return 1024 + definition.Value.Length * 2L;
				}
				case BuildStage.DirectoryReference:
					// A directory self-charge also records a reference at its parent, after the
					// parent is required to exist.
					Graph.RequireParent(_current!.ParentId, token);
					_referenceWriter.Append(AnalysisDatasetGrouping.EncodeEvent(new Event(_definition!, _kind, EventKind.Reference, _current.ParentId, AnalysisMeasurement.Missing(MeasurementState.Unsupported), null, false)), token);
					_stage = BuildStage.EmitCharge; return 1024;
				case BuildStage.EmitCharge: {
					ulong path = _current!.DirectorySelf ? _current.ParentId : _current.Shared ? 0 : _current.RepresentativePathId;
					// Charge events carry a known zero logical length and the charge row itself;
					// logical sizes come only from member and reference events.
					byte[] value = AnalysisDatasetGrouping.EncodeEvent(new Event(_definition!, _kind, EventKind.Charge, path, AnalysisMeasurement.Known(UInt128.Zero), _current, false));
					_chargeWriter.Append(value, token);
					// This becomes the cache checked in the Charges stage for the next row.
					_cachedObject = _current.ObjectId; _cachedPath = path; _cachedShared = _current.Shared; _cachedDirectory = _current.DirectorySelf; _cachedDefinition = _definition; _cachedKind = _kind;
					_current = null; _definition = null; _stage = BuildStage.Charges;
					return 1024 + value.Length * 3L;
				}
				default:
					throw Invalid();
			}
		}

		/// <summary>
		/// Requires emission to be complete; each writer is flushed, captured as committed records,
		/// then disposed and cleared, so EmitStep cannot append afterwards.
		/// </summary>
		internal void SealEvents(CancellationToken token) {
			if (!Emitted) throw Invalid();
			_memberWriter.Flush(token); Members = _memberWriter.CaptureCommitted(); _memberWriter.Dispose(); _memberWriter = null!;
			_chargeWriter.Flush(token); Charges = _chargeWriter.CaptureCommitted(); _chargeWriter.Dispose(); _chargeWriter = null!;
			_referenceWriter.Flush(token); References = _referenceWriter.CaptureCommitted(); _referenceWriter.Dispose(); _referenceWriter = null!;
			// Projection authority ends with event collection; summary/geometry work needs no source rows.
			_cachedDefinition = _definition = null; _cachedObject = null; _aliasObject = null; _pendingPath = null; _current = null; _first = null;
		}

		/// <summary>
		/// Kind 0 reads members, 1 reads charges and any other value reads references, matching
		/// SetEventIndex and FoldStep.
		/// </summary>
		internal IEnumerable<AnalysisSortInput> EventEntries(int kind, CancellationToken token) {
			var records = kind == 0 ? Members : kind == 1 ? Charges : References;
			for (ulong id = 1; id <= records.Count; id++) {
				token.ThrowIfCancellationRequested();
				byte[] value = records.Read(id, token); var e = AnalysisDatasetGrouping.DecodeEvent(value);
				// Group, path, then charge; shared charges carry path zero and sort first.
				var key = AnalysisDatasetGrouping.Join(AnalysisDatasetGrouping.Hash(e.Definition.Key), AnalysisDatasetGrouping.Number(e.Path), kind == 1 ? AnalysisDatasetGrouping.Number(e.Charge!.Id) : []);
				// The sort value is the record id, which FoldStep later uses to read the event
				// back.
				yield return new(new(key, id), value.Length * 3 + 1024);
			}
		}

		internal void SetEventIndex(int kind, AnalysisSortedIndexReader index) { if (kind == 0) MemberIndex = index; else if (kind == 1) ChargeIndex = index; else ReferenceIndex = index; }

		/// <summary>
		/// Keys are found by hash, so exactly one hit is required and the decoded key must equal
		/// the requested one to rule out a hash collision.
		/// </summary>
		internal AnalysisDatasetGroup Group(string key, CancellationToken token) {
			var matches = Lookup.FindRange(AnalysisDatasetGrouping.Hash(key), token);
			if (matches.Count != 1) throw new KeyNotFoundException("This captured group is absent.");
			var group = AnalysisDatasetGrouping.DecodeSummary(Summaries.Read(Lookup.Read(matches.First, token).Value, token));
			if (group.Definition.Key != key) throw AnalysisDatasetGrouping.Invalid();
			return group;
		}

		/// <summary>
		/// Every resource is closed even when earlier ones fail; a single failure is rethrown with
		/// its original stack and several are nested into AggregateExceptions.
		/// </summary>
		public void Dispose() {
			Exception? first = null;
			foreach (IDisposable item in new IDisposable[] { GroupGeometry, MemberGeometry, VisibilityIndex, Visibility, _visibilityWriter, ReferenceOrder, MemberOrder, Order, Lookup, ReferenceIndex, ChargeIndex, MemberIndex, ReferencePlacements, MemberPlacements, Summaries, References, Charges, Members, _referencePlacementWriter, _memberPlacementWriter, _summaryWriter, _referenceWriter, _chargeWriter, _memberWriter, Workspace, Graph }) Close(item, ref first);
			if (first is not null) ExceptionDispatchInfo.Capture(first).Throw();
		}

		private static void Close(IDisposable? item, ref Exception? error) { try { item?.Dispose(); } catch (Exception exception) { error = error is null ? exception : new AggregateException(error, exception); } }
		internal bool Folded { get; private set; }
		internal AnalysisLogicalTotals LogicalTotals => new(_allLogical, _allFiles, _allLogicalMissing.ToImmutableDictionary());
		/// <summary>
		/// Each call either refills one empty merge head, consumes one event, or finishes; callers
		/// loop until Folded is set.
		/// </summary>
		internal long FoldStep(CancellationToken token) {
			// Fold placement events, direct charges, and reference-only charges as one ordinary group stream.
			var indexes = new[] { MemberIndex, ChargeIndex, ReferenceIndex };
			for (int index = 0; index < 3; index++)
				if (_heads[index] is null && _positions[index] < indexes[index].Count) { _heads[index] = indexes[index].Read(++_positions[index], token); return 128; }
			int source = -1;
			for (int index = 0; index < 3; index++) {
				if (_heads[index] is not { } head) continue;
				// Because equal keys are skipped, ties go to the lowest source, so members precede
				// charges and references for the same group and path.
				if (source != -1 && ((ReadOnlySpan<byte>)head.Key).SequenceCompareTo(_heads[source]!.Value.Key) >= 0) continue;
				source = index;
			}
			// With all three sources drained, the last group is closed and the grand totals must
			// equal the independent source totals, or the fold fails.
			if (source == -1) {
				FinishGroup(token);
				// The summary cascade must reproduce the independent source projection contract before success.
				if (_allKnown != Totals.Known || _allUnverified != Totals.IdentityUnverified || _allFiles != Totals.MatchingPaths || _allMissing.Count != Totals.Missing.Count || _allMissing.Any(pair => Totals.Missing.GetValueOrDefault(pair.Key) != pair.Value)) throw Invalid();
				Folded = true; return 1;
			}
			var taken = _heads[source]!.Value; _heads[source] = null;
			var eventBytes = (source == 0 ? Members : source == 1 ? Charges : References).Read(taken.Value, token);
			var item = AnalysisDatasetGrouping.DecodeEvent(eventBytes);
			// The key must be a 32-byte definition hash followed by the big-endian path, plus the
			// charge id for charges, and must agree with the decoded event and its source.
			if (taken.Key.Length != (source == 1 ? 48 : 40) || !((ReadOnlySpan<byte>)taken.Key)[..32].SequenceEqual(AnalysisDatasetGrouping.Hash(item.Definition.Key)) || BinaryPrimitives.ReadUInt64BigEndian(((ReadOnlySpan<byte>)taken.Key)[32..]) != item.Path || item.EventKind != (source == 0 ? AnalysisDatasetGrouping.EventKind.Member : source == 1 ? AnalysisDatasetGrouping.EventKind.Charge : AnalysisDatasetGrouping.EventKind.Reference)) throw Invalid();
			// Events are sorted by definition hash, so a change of key closes the open group.
			if (_foldDefinition is not null && _foldDefinition.Key != item.Definition.Key) FinishGroup(token);
			if (_foldDefinition is null) { _foldDefinition = item.Definition; _foldKind = item.Kind; Array.Clear(_lastPath); }
			else if (_foldDefinition != item.Definition || _foldKind != item.Kind) throw Invalid();
			// A new path closes the previous placement, so each placement gathers the events at
			// one path.
			if (_placementPath != item.Path) { FinishPlacement(token); _placementPath = item.Path; }
			if (source == 0) {
				// _lastPath is cleared per group, so the same path appearing twice from one source
				// within a group is rejected.
				if (_lastPath[source] == item.Path) throw Invalid(); _lastPath[source] = item.Path;
				_files++; _memberCount++;
				if (item.Logical.IsKnown) _logical = checked(_logical + item.Logical.Value!.Value); else Add(_logicalMissing, item.Logical.State);
				_placementEvent = taken.Value; _placementReference = false; _placementShared = item.SharedElsewhere;
			} else if (source == 2) {
				if (_lastPath[source] == item.Path) throw Invalid(); _lastPath[source] = item.Path;
				_memberCount++; _placementEvent = taken.Value; _placementReference = true; _placementShared = item.Kind == AnalysisGroupKind.SharedAcrossGroups;
				// Only references under SharedAcrossGroups add to the reference file count and
				// logical size.
				if (item.Kind == AnalysisGroupKind.SharedAcrossGroups) { _referenceFiles++; if (item.Logical.IsKnown) _referenceLogical = checked(_referenceLogical + item.Logical.Value!.Value); else Add(_referenceMissing, item.Logical.State); }
			} else {
				var charge = item.Charge ?? throw Invalid();
				// The trailing eight key bytes must hold the charge id of the decoded charge.
				if (BinaryPrimitives.ReadUInt64BigEndian(((ReadOnlySpan<byte>)taken.Key)[40..]) != charge.Id) throw Invalid();
				_chargeCount++;
				// Each charge lands in exactly one bucket: missing by state, identity-unverified,
				// or known.
				if (!charge.Measurement.IsKnown) Add(_missing, charge.Measurement.State);
				else if (charge.IdentityUnverified) _unverified = checked(_unverified + charge.Measurement.Value!.Value);
				else _known = checked(_known + charge.Measurement.Value!.Value);
				// Path zero marks a shared charge, which is tallied separately and belongs to no
				// placement.
				if (item.Path != 0) {
					if (!charge.Measurement.IsKnown) Add(_placementMissing, charge.Measurement.State);
					else if (charge.IdentityUnverified) _placementUnverified = checked(_placementUnverified + charge.Measurement.Value!.Value);
					else _placementKnown = checked(_placementKnown + charge.Measurement.Value!.Value);
				} else {
					_sharedCharges++;
					if (!charge.Measurement.IsKnown) Add(_sharedMissing, charge.Measurement.State);
					else if (charge.IdentityUnverified) _sharedUnverified = checked(_sharedUnverified + charge.Measurement.Value!.Value);
					else _sharedKnown = checked(_sharedKnown + charge.Measurement.Value!.Value);
				}
			}
			return eventBytes.Length * 3 + 1024;
		}
		/// <summary>
		/// None and undefined states are rejected, and counts use checked addition so overflow
		/// throws.
		/// </summary>
		private static void Add(Dictionary<MeasurementState, ulong> target, MeasurementState state, ulong count = 1) { if (state == MeasurementState.None || !Enum.IsDefined(state)) throw Invalid(); target[state] = checked(target.GetValueOrDefault(state) + count); }
		private void FinishGroup(CancellationToken token) {
			if (_foldDefinition is null) return; FinishPlacement(token);
			// The group's file count is the number of member events, and shared totals carry a
			// zero file count.
			var group = new AnalysisDatasetGroup(_foldDefinition, _foldKind, new(_known, _unverified, _files, _missing.ToImmutableDictionary(), Totals.CompatibleBasis), new(_logical, _files, _logicalMissing.ToImmutableDictionary()), _memberCount, _chargeCount) {
				Shared = new(_sharedKnown, _sharedUnverified, 0, _sharedMissing.ToImmutableDictionary(), Totals.CompatibleBasis), SharedCharges = _sharedCharges,
				ReferenceLogical = new(_referenceLogical, _referenceFiles, _referenceMissing.ToImmutableDictionary())
			};
			// Group totals are folded into the grand totals that the final check in FoldStep
			// compares.
			_summaryWriter.Append(AnalysisDatasetGrouping.EncodeSummary(group), token); _allKnown = checked(_allKnown + _known); _allUnverified = checked(_allUnverified + _unverified); _allFiles += _files; _allLogical = checked(_allLogical + _logical);
			// Accumulate total logical detail beside counts: a compatible known total must not masquerade as complete missing detail.
			foreach (var pair in _missing) Add(_allMissing, pair.Key, pair.Value); foreach (var pair in _logicalMissing) Add(_allLogicalMissing, pair.Key, pair.Value);
			// All per-group counters reset so the next key starts from zero.
			_foldDefinition = null; _known = _unverified = _logical = 0; _files = _memberCount = _chargeCount = 0; _missing.Clear(); _logicalMissing.Clear(); _sharedKnown = _sharedUnverified = 0; _sharedCharges = 0; _sharedMissing.Clear(); _referenceLogical = 0; _referenceFiles = 0; _referenceMissing.Clear();
		}
		private void FinishPlacement(CancellationToken token) {
			// Path zero means no placement is open, so nothing is written.
			if (_placementPath != 0) {
				// Placement rows precede totals; old placements end before the only open group's visible member totals.
				if (_placementEvent == 0 || _foldDefinition is null) throw Invalid();
				var placement = new AnalysisDatasetGrouping.Placement(AnalysisDatasetGrouping.Hash(_foldDefinition.Key), _placementPath, _placementEvent, _placementKnown, _placementUnverified, _placementMissing.ToImmutableDictionary(), _placementShared, _placementReference);
				(_placementReference ? _referencePlacementWriter : _memberPlacementWriter).Append(AnalysisDatasetGrouping.EncodePlacement(placement), token);
			}
			_placementPath = 0; _placementEvent = 0; _placementKnown = _placementUnverified = 0; _placementMissing.Clear(); _placementShared = _placementReference = false;
		}
		/// <summary>
		/// Requires the fold to be complete; summaries and both placement writers are captured and
		/// released in turn.
		/// </summary>
		internal void SealSummaries(CancellationToken token) { if (!Folded) throw Invalid(); _summaryWriter.Flush(token); Summaries = _summaryWriter.CaptureCommitted(); _summaryWriter.Dispose(); _summaryWriter = null!; _memberPlacementWriter.Flush(token); MemberPlacements = _memberPlacementWriter.CaptureCommitted(); _memberPlacementWriter.Dispose(); _memberPlacementWriter = null!; _referencePlacementWriter.Flush(token); ReferencePlacements = _referencePlacementWriter.CaptureCommitted(); _referencePlacementWriter.Dispose(); _referencePlacementWriter = null!; }
		internal AnalysisDatasetPage<AnalysisTreeItem> ReadGeometry(string? key, ulong offset, int maximum, CancellationToken token) {
			// A null key or "scope" reads scope-wide geometry; any other key must name an existing
			// group, or Group throws.
			bool scope = key is null or "scope"; if (!scope) Group(key!, token);
			var geometry = scope ? GroupGeometry : MemberGeometry;
			// Member geometry is limited to entries whose prefix is the group's key hash.
			var range = scope ? new AnalysisIndexRange(1, geometry.Count) : geometry.PrefixRange(AnalysisDatasetGrouping.Hash(key!), token);
			AnalysisDatasetGrouping.ValidatePage(offset, maximum, range.Count); var items = ImmutableArray.CreateBuilder<AnalysisTreeItem>(); long estimate = 0;
			// Paging stops at the range end, at maximum items, or when the next item's cost would
			// exceed the estimate budget.
			while ((ulong)((long)offset + items.Count) < range.Count && items.Count < maximum) {
				token.ThrowIfCancellationRequested(); var entry = geometry.Read(range.First + offset + (ulong)items.Count, token);
				var item = GeometryItem(scope, entry, token, out long cost); if (!AnalysisDatasetGrouping.Fits(cost, ref estimate)) break; items.Add(item);
			}
			return new(offset, range.Count, items.ToImmutable());
		}
	}
}
