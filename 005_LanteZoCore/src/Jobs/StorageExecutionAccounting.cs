/*
 * Accumulates the outcome of a storage transform: totals, per-root flags and counts, and bounded
 * sets of reason counts and examples, then renders them as a result snapshot. Callers address
 * roots by ulong masks, where bit i selects request root i. Reason and Example keep memory bounded
 * by folding or dropping entries once count and byte budgets are reached, recording how many
 * examples were omitted.
 */
using System.Collections.Immutable;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed class StorageExecutionAccounting
{
	private sealed class Root
	{
		internal bool Reached, Finished, Incomplete, Changed;
		internal StorageOutcomeCounts Counts = new(0, 0, 0, 0, 0, 0);
	}

	private StorageTransformRequest request;
	private readonly Root[] _roots;
	private readonly Dictionary<(StorageReasonKind Kind, string Code, bool Error), StorageReasonCount> _reasons;
	private readonly List<StorageOutcomeExample> _examples;
	private int _reasonBytes, _exampleBytes;
	private long _omitted;

	public StorageExecutionAccounting(StorageTransformRequest request)
	{
		this.request = request;
		// One Root per request root, in the same order, so mask bit i and array index i refer to
		// the same root.
		_roots = [.. request.Roots.Select(static _ => new Root())];
		_reasons = new();
		_examples = [];
		Counts = new(0, 0, 0, 0, 0, 0);
	}

	internal StorageOutcomeCounts Counts { get; private set; }
	internal bool UnknownRemainder, Canceled, PersistenceFault, ReviewPending;
	internal long AmbiguousDuplicates;
	internal bool ObservationCounts;

	/// <summary>
	/// True only if every selected root was reached; an empty mask yields true.
	/// </summary>
	internal bool Reached(ulong sources) => Bits(sources).All(i => _roots[i].Reached);
	internal void Reach(ulong sources) { foreach (var i in Bits(sources)) _roots[i].Reached = true; }
	internal void Incomplete(ulong owners, bool unknown) { foreach (var i in Bits(owners)) _roots[i].Incomplete = true; UnknownRemainder |= unknown; }
	/// <summary>
	/// Incomplete is sticky: a later complete finish never clears an earlier incomplete mark.
	/// </summary>
	internal void Finish(ulong selected, bool complete) { foreach (var i in Bits(selected)) { _roots[i].Finished = true; _roots[i].Incomplete |= !complete; } }
	internal void Outcome(ulong owners, string path, StorageEffect effect, StorageProblem problem, bool called)
	{
		Counts = Counts.Add(effect);
		foreach (var i in Bits(owners)) { _roots[i].Counts = _roots[i].Counts.Add(effect); _roots[i].Changed |= effect == StorageEffect.Changed; }
		if (problem is not null) Reason(problem);
		// Examples are kept only for outcomes where called is false.
		if (!called) Example(new(path, effect, problem));
	}
	/// <summary>
	/// A repeated key increments its count, and checked makes overflow throw. A new key is admitted
	/// while there are fewer than 52 keys and its serialized size plus 64 fits the 16 KiB budget; a
	/// 300-byte problem costs 364. Otherwise the problem is folded into an other-storage-issues
	/// bucket keyed by the same kind and error flag. These bucket keys bypass the 52-key limit.
	/// </summary>
	internal void Reason(StorageProblem problem)
	{
		var k = (problem.Kind, problem.Code, problem.IsError);
		if (_reasons.TryGetValue(k, out var r)) _reasons[k] = r with { Count = checked(r.Count + 1) };
		else if (_reasons.Count < 52)
		{
			var c = JsonSerializer.SerializeToUtf8Bytes(problem, StorageTransformJournalCollector.Json).Length + 64;
			if (_reasonBytes + c <= 16 * 1024) { _reasons[k] = new(problem, 1); _reasonBytes += c; return; }
			var bounded = new StorageProblem(problem.Kind, "other-storage-issues", "Other storage issues in this category; exact native-call causes remain in the call records.", problem.IsError);
			k = (bounded.Kind, bounded.Code, bounded.IsError);
			_reasons[k] = _reasons.TryGetValue(k, out r) ? r with { Count = checked(r.Count + 1) } : new(bounded, 1);
		}
		else { var bounded = new StorageProblem(problem.Kind, "other-storage-issues", "Other storage issues in this category; exact native-call causes remain in the call records.", problem.IsError); k = (bounded.Kind, bounded.Code, bounded.IsError); _reasons[k] = _reasons.TryGetValue(k, out r) ? r with { Count = checked(r.Count + 1) } : new(bounded, 1); }
	}
	private void Example(StorageOutcomeExample example)
	{
		// Paths longer than 32767 characters are counted as omitted without being serialized.
		if (example.Path.Length > 32767) { _omitted++; return; }
		int c = JsonSerializer.SerializeToUtf8Bytes(example, StorageTransformJournalCollector.Json).Length;
		if (example.Problem is not null)
		{
			// Exact ordinary failures outrank bulk examples; this slot is bounded and is the only displacement path.
			int at = _examples.FindLastIndex(static item => item.Problem is null);
			// With 16 examples, three of them problem-free, a new failure evicts the last
			// problem-free example, and the byte check below may still reject it.
			if (at >= 0 && (_examples.Count == 16 || _exampleBytes + c > 32 * 1024))
			{
				_exampleBytes -= JsonSerializer.SerializeToUtf8Bytes(_examples[at], StorageTransformJournalCollector.Json).Length;
				_examples.RemoveAt(at);
				_omitted++;
			}
		}
		if (_examples.Count == 16 || _exampleBytes + c > 32 * 1024) { _omitted++; return; }
		_examples.Add(example); _exampleBytes += c;
	}
	/// <summary>
	/// A root is Complete only when it was reached, finished and never marked incomplete.
	/// </summary>
	internal StorageRootResult[] RootResults() => [.. request.Roots.Select((root, i) => new StorageRootResult(i, root.Observation.Identity, _roots[i].Reached && _roots[i].Finished && !_roots[i].Incomplete ? StorageCompleteness.Complete : StorageCompleteness.Incomplete, _roots[i].Changed))];
	internal StorageJournalRootSummary RootSummary(int index)
	{
		var result = RootResults()[index];
		return new(index, StorageJournalCounts.From(_roots[index].Counts), result.Completeness, result.Changed);
	}
	internal StorageResultSnapshot Snapshot(StorageJournalPrefix prefix)
	{
		var roots = RootResults();
		// Discovery is Unavailable whenever some remainder is unknown. Otherwise it is Complete
		// only if every root is Complete, which includes the case of no roots at all.
		return new(request.Action, request.Scope, request.ReviewRevision, Counts) { Roots = [.. roots], Reasons = [.. _reasons.Values], Discovery = UnknownRemainder ? StorageCompleteness.Unavailable : roots.All(static r => r.Completeness == StorageCompleteness.Complete) ? StorageCompleteness.Complete : StorageCompleteness.Incomplete, Canceled = Canceled, PersistenceFault = PersistenceFault, ReviewPending = ReviewPending, Examples = [.. _examples], OmittedExamples = _omitted, AmbiguousDuplicates = AmbiguousDuplicates, ObservationCounts = ObservationCounts, DurablePrefix = prefix };
	}
	private IEnumerable<int> Bits(ulong mask) { for (int i = 0; i < _roots.Length; i++) if ((mask & (1UL << i)) != 0) yield return i; }
}
