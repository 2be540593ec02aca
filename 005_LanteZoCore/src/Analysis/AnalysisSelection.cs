/*
 * Captures, checks and tracks selections of snapshot nodes. `Capture` retains a snapshot lease and
 * checks the ids against the snapshot's nodes and the declared kind. It then sizes each chosen
 * path's raw locator by walking its ancestry with memoized lengths, and returns a lease that owns
 * both the snapshot and a sorted selection. `AnalysisSelectionState` keeps scope history, marks
 * and a review basket, all tied to one session and epoch. `AnalysisMarkCounter` walks a mark set
 * while the caller reports where each mark lies, then checks that every mark was counted.
 */
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>Atomically couples a published snapshot to an already validated caller selection.</summary>
public sealed class AnalysisSelectionLease : IDisposable
{
   private AnalysisSnapshotLease? _lease;
   public AnalysisSelection Selection { get; }
   public AnalysisSnapshot Snapshot => _lease?.Snapshot ?? throw new ObjectDisposedException(nameof(AnalysisSelectionLease));
   public AnalysisTaint Taint => AnalysisPrivacy.Join(Snapshot.Taint);
   public long RawLocatorBytes { get; }
   private AnalysisSelectionLease(AnalysisSnapshotLease lease, AnalysisSelection selection, long bytes)
   { _lease = lease; Selection = selection; RawLocatorBytes = bytes; }

   public static AnalysisSelectionLease Capture(AnalysisSnapshotLease published,
      IEnumerable<ulong> members, AnalysisSelectionKind kind, string scopeSummary, string filterSummary)
   {
      // The scope description may use at most 262,144 UTF-8 bytes and the filter description at
      // most 8,192.
      if (!Enum.IsDefined(kind) ||
         Encoding.UTF8.GetByteCount(scopeSummary) > 262144 ||
         Encoding.UTF8.GetByteCount(filterSummary) > 8192)
         throw new ArgumentException("Invalid captured selection description.");
      // The retained lease is disposed by the catch on any failure; on success, ownership passes
      // to the returned object.
      var lease = published.Retain();
      try
      {
         var s = lease.Snapshot; var ids = new HashSet<ulong>(); var inspected = 0;
         foreach (var id in members)
         {
            // This counts inputs including duplicates, so 100,001 copies of one id still fail even
            // though only one id is distinct.
            if (++inspected > AnalysisLimits.MaximumMarkedSelection)
               throw new InvalidOperationException("Refine selection to at most 100,000 captured entries.");
            if (id == 0) throw new ArgumentException("A real observation id is required.", nameof(members));
            ids.Add(id);
            if (ids.Count > AnalysisLimits.MaximumMarkedSelection)
               throw new InvalidOperationException("Refine selection to at most 100,000 real paths.");
         }
         var nodes = s.Nodes.ToDictionary(n => n.Id); var rootNames = s.Roots.ToDictionary(r => r.Id, StringComparer.Ordinal);
         // Every id must exist in the snapshot. `WholeFolder` needs exactly one id, and it must be
         // a directory. `FilteredMembersOnly` must contain no directories.
         if (ids.Any(id => !nodes.ContainsKey(id)) ||
            (kind == AnalysisSelectionKind.WholeFolder &&
               (ids.Count != 1 || nodes[ids.Single()].Kind != AnalysisKind.Directory)) ||
            (kind == AnalysisSelectionKind.FilteredMembersOnly && ids.Any(id => nodes[id].Kind == AnalysisKind.Directory)))
            throw new ArgumentException("Captured membership does not match its explicit selection kind.", nameof(members));
         // `lengths` memoizes the locator byte length per node id, so an ancestor shared by
         // several selected paths is measured once.
         long locatorBytes = 0; var lengths = new Dictionary<ulong, long>();
         foreach (var start in ids)
         {
            var path = new Stack<AnalysisNode>();
            var node = nodes[start];
            // Climbs until it reaches a node whose length is already known (that node is not
            // pushed) or a root, whose `ParentId` is 0.
            while (!lengths.ContainsKey(node.Id))
            {
               path.Push(node);
               // The 257-node cap bounds the depth and also stops a parent cycle from looping
               // forever.
               if (path.Count > 257) throw new InvalidDataException("Invalid selection ancestry.");
               if (node.ParentId == 0) break;
               if (!nodes.TryGetValue(node.ParentId, out node)) throw new InvalidDataException("Invalid selection ancestry.");
            }
            // Pops from the top ancestor downward, so each parent's length is stored before its
            // child needs it.
            while (path.TryPop(out var current))
            {
               var root = rootNames[current.RootId];
               // Windows roots count UTF-16 bytes with a 2-byte separator; other roots count UTF-8
               // bytes with a 1-byte separator. Example: a Windows locator of 4 characters gives 8
               // bytes, and a child with a 6-byte raw name gives 8 + 2 + 6 = 16. An empty raw name
               // falls back to the encoded name.
               var length = checked(current.ParentId == 0
                  ? (root.NameRules == AnalysisNameRules.Windows ? root.CanonicalLocator.Length * 2L
                     : Encoding.UTF8.GetByteCount(root.CanonicalLocator))
                  : lengths[current.ParentId] + (root.NameRules == AnalysisNameRules.Windows ? 2 : 1) +
                     (current.RawName.IsEmpty
                        ? AnalysisRawNames.Encode(current.NameEncoding, current.Name).Length
                        : current.RawName.Length));
               if (length > 262144) throw new InvalidOperationException("A captured locator exceeds its limit.");
               lengths[current.Id] = length;
            }
            // Each selected path adds its full length, so ancestor bytes are counted again for
            // every selected descendant.
            locatorBytes = checked(locatorBytes + lengths[start]);
            if (locatorBytes > AnalysisLimits.MaximumSelectionLocatorBytes)
               throw new InvalidOperationException("Refine selection to at most 32 MiB of raw locators.");
         }
         var sorted = ids.OrderBy(x => x).ToImmutableArray();
         var selection = new AnalysisSelection(s.Identity.SessionId, s.Identity.Epoch, s.Identity.Revision, sorted)
         { Kind = kind, ScopeSummary = scopeSummary, FilterSummary = filterSummary,
           ObjectIds = sorted.Select(id => nodes[id].ObjectId).Where(id => id is not null).Select(id => id!).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray() };
         return new(lease, selection, locatorBytes);
      }
      catch { lease.Dispose(); throw; }
   }
   /// <summary>
   /// The exchange lets only the first call dispose the lease; after it, `Snapshot` and `Taint`
   /// throw.
   /// </summary>
   public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}

public sealed record AnalysisSelectionVisibility(
   SessionIdentity Identity,
   int Total, int InScope, int Elsewhere, int HiddenByFilter, int Missing);

public sealed class AnalysisSelectionState
{
   public string Scope { get; private set; } = "scope";
   public string? Focus { get; private set; }
   private (Guid SessionId, long Epoch)? _domain;
   private readonly LinkedList<string> _back = new(), _forward = new();
   private ImmutableHashSet<ulong> _marks = ImmutableHashSet<ulong>.Empty;
   private ImmutableHashSet<ulong> _basket = ImmutableHashSet<ulong>.Empty;

   public string? BackScope => _back.Last?.Value;
   public string? ForwardScope => _forward.Last?.Value;
   public ImmutableHashSet<ulong> Marks => _marks;
   public ImmutableHashSet<ulong> Basket => _basket;

   public void BindIdentity(SessionIdentity identity)
   {
      var next = (identity.SessionId, identity.Epoch);
      // Moving to another session or epoch while marks or basket entries remain throws and changes
      // nothing. Otherwise, a change resets navigation, and the first bind only records the
      // domain.
      if (_domain is { } old && (old.SessionId != next.SessionId || old.Epoch != next.Epoch) &&
          (_marks.Count != 0 || _basket.Count != 0))
         throw new InvalidOperationException("Retained marks or basket entries belong to another session or epoch. " +
            "Review and clear them before changing observations.");
      if (_domain is { } previous && (previous.SessionId != next.SessionId || previous.Epoch != next.Epoch))
         ResetNavigation();
      _domain = next;
   }

   public void SetFocus(string? key) => Focus = key;
   public void ResetNavigation(string scope = "scope")
   {
      ArgumentNullException.ThrowIfNull(scope);
      Scope = scope; Focus = null; _back.Clear(); _forward.Clear();
   }

   public void ReplaceScope(string scope)
   {
      ArgumentNullException.ThrowIfNull(scope);
      Scope = scope;
   }

   private static void Push(LinkedList<string> history, string scope)
   {
      // Both histories keep at most 128 entries, dropping the oldest first.
      history.AddLast(scope);
      while (history.Count > 128) history.RemoveFirst();
   }
   public void Navigate(string scope)
   {
      // Navigating to the current scope is a no-op, so the forward history survives.
      if (scope == Scope) return;
      Push(_back, Scope); _forward.Clear(); Scope = scope;
   }
   public void Back()
   {
      // With an empty back history this does nothing; otherwise the current scope moves onto the
      // forward history.
      var p = _back.Last; if (p is null) return;
      _back.RemoveLast(); Push(_forward, Scope); Scope = p.Value;
   }
   public void Forward()
   {
      var n = _forward.Last; if (n is null) return;
      _forward.RemoveLast(); Push(_back, Scope); Scope = n.Value;
   }
   public void ToggleMark(ulong id)
   {
      if (id == 0) throw new ArgumentException("A real observation id is required.", nameof(id));
      if (_marks.Contains(id)) _marks = _marks.Remove(id);
      else
      {
         // The cap applies only when adding; removing a mark always succeeds.
         if (_marks.Count >= AnalysisLimits.MaximumMarkedSelection)
            throw new InvalidOperationException("Refine the marked selection to at most 100,000 paths.");
         _marks = _marks.Add(id);
      }
   }
   public void MarkCaptured(IEnumerable<ulong> ids) => _marks = CaptureBounded(_marks, ids, "marked selection");
   public void MarkRangeCaptured(ImmutableHashSet<ulong> baseline, IEnumerable<ulong> ids)
   {
      ArgumentNullException.ThrowIfNull(baseline);
      // The baseline replaces the current marks rather than extending them.
      if (baseline.Contains(0) || baseline.Count > AnalysisLimits.MaximumMarkedSelection)
         throw new ArgumentException("A bounded set of real observation IDs is required.", nameof(baseline));
      _marks = CaptureBounded(baseline, ids, "marked selection");
   }
   public void ClearMarks() => _marks = ImmutableHashSet<ulong>.Empty;
   public void StageCaptured(IEnumerable<ulong> ids) => _basket = CaptureBounded(_basket, ids, "review basket");
   private static ImmutableHashSet<ulong> CaptureBounded(ImmutableHashSet<ulong> prior, IEnumerable<ulong> ids, string kind)
   {
      // The result is built on a builder and assigned only after it returns, so a throw partway
      // leaves the stored set unchanged. Ids that are repeated or already present do not raise the
      // count.
      var builder = prior.ToBuilder();
      foreach (var id in ids)
      {
         if (id == 0) throw new ArgumentException("A real observation id is required.", nameof(ids));
         builder.Add(id);
         if (builder.Count > AnalysisLimits.MaximumMarkedSelection)
            throw new InvalidOperationException($"Refine the {kind} to at most 100,000 paths.");
      }
      return builder.ToImmutable();
   }
   public void RemoveFromBasket(ulong id) => _basket = _basket.Remove(id);
   public void ClearBasket() => _basket = ImmutableHashSet<ulong>.Empty;

   public AnalysisSelection Capture(AnalysisSnapshot snapshot)
   {
      // Binding first makes this throw if the marks belong to another session or epoch; the
      // returned ids are sorted ascending.
      BindIdentity(snapshot.Identity);
      return new(snapshot.Identity.SessionId, snapshot.Identity.Epoch, snapshot.Identity.Revision,
         _marks.Order().ToImmutableArray());
   }
}

internal sealed class AnalysisMarkCounter : IDisposable
{
   private ImmutableHashSet<ulong>.Enumerator _ids;
   internal readonly int Total;
   internal bool Complete { get; private set; }
   /// <summary>
   /// One slot per place value from 0 up to `Missing`, indexed by the enum's numeric value.
   /// </summary>
   private readonly int[] _counts = new int[(int)AnalysisMarkPlace.Missing + 1];
   internal AnalysisMarkCounter(ImmutableHashSet<ulong> ids)
   {
      ArgumentNullException.ThrowIfNull(ids);
      if (ids.Count > AnalysisLimits.MaximumMarkedSelection || ids.Contains(0))
         throw new ArgumentException("A bounded set of real captured path IDs is required.", nameof(ids));
      Total = ids.Count; _ids = ids.GetEnumerator();
   }
   internal bool Next(out ulong id)
   {
      if (_ids.MoveNext()) { id = _ids.Current; return true; }
      // `Complete` becomes true only when enumeration runs out, which `Result` requires.
      Complete = true; id = 0; return false;
   }
   internal void Count(AnalysisMarkPlace place) => _counts[(int)place]++;
   internal AnalysisSelectionVisibility Result(SessionIdentity identity)
   {
      // `Result` requires that the enumeration finished and that `Count` was called exactly as
      // many times in total as there are ids.
      if (!Complete || _counts.Sum() != Total)
         throw new InvalidOperationException("The captured mark counts are incomplete.");
      return new(identity, Total, _counts[(int)AnalysisMarkPlace.InScope],
         _counts[(int)AnalysisMarkPlace.Elsewhere], _counts[(int)AnalysisMarkPlace.HiddenByFilter],
         _counts[(int)AnalysisMarkPlace.Missing]);
   }
   public void Dispose() => _ids.Dispose();
}
internal sealed class AnalysisFrontierDirectory(object owner, ulong record, AnalysisEntry entry, ulong path, int depth)
{
   internal object Owner { get; } = owner;
   internal ulong Record { get; } = record;
   internal AnalysisEntry Entry { get; } = entry;
   internal ulong Path { get; } = path;
   internal int Depth { get; } = depth;
}
