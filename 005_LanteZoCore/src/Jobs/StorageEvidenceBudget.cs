/*
 * Admits a storage job only while the estimated storage-history cost stays within a byte limit.
 * Reserve registers the job's directory and snapshots the roots and live jobs under a lock.
 * Outside the lock it runs retention and a census for each root, charging a fixed potential per
 * live job plus one for the new job. A generation counter, bumped whenever roots or live jobs
 * change, lets Reserve detect changes made while it computed and start over; disposing the
 * returned reservation retires the job.
 */
using System.Collections.Frozen;
namespace LanteZo.Core.Jobs;
internal sealed class StorageEvidenceBudget {
   private readonly Func<string, IReadOnlySet<Guid>, CancellationToken, StorageHistoryAccounting> _census;
   /// <summary>
   /// With the defaults of 256 MiB and 66 MiB, an empty history admits three jobs: 3 × 66 = 198 MiB
   /// fits, but a fourth makes 264 MiB and is refused.
   /// </summary>
   private readonly long _limit, _potential;
   private long _generation;
   /// <summary>
   /// Lets only one Reserve run at a time; Retire does not wait on it, so live jobs can end while a
   /// reservation is being computed.
   /// </summary>
   private readonly SemaphoreSlim _admission = new(1, 1);
   private readonly object _lock = new();
   private readonly Dictionary<string, StorageEvidenceBackend> _directories = new(StringComparer.Ordinal);
   private readonly Dictionary<Guid, string> _live = [];
   internal static readonly StorageEvidenceBudget Shared = new();
   internal StorageEvidenceBudget(long limit = 256L << 20, long potential = 66L << 20, Func<string, IReadOnlySet<Guid>, CancellationToken, StorageHistoryAccounting>? census = null) {
      if (limit < 0 || potential <= 0 || potential > limit)
         throw new ArgumentOutOfRangeException(nameof(limit));
      _limit = limit;
      _potential = potential;
      _census = census;
   }
   internal IDisposable Reserve(string directory, Guid job, CancellationToken ct, StorageEvidenceBackend? backend = null) {
      if (job == Guid.Empty)
         throw new ArgumentException("A storage reservation needs its job identity.", nameof(job));
      // Normalized so that spellings of one path, such as with or without a trailing separator,
      // share one key.
      directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
      _admission.Wait(ct);
      try {
         lock (_lock)
            if (!_directories.TryGetValue(directory, out var existing) || (existing is null && backend is not null)) {
               _directories[directory] = backend;
               _generation++;
            }
         while (true) {
            ct.ThrowIfCancellationRequested();
            KeyValuePair<string, StorageEvidenceBackend?>[] roots;
            Dictionary<Guid, string> live;
            long generation;
            lock (_lock) {
               // Checked on every pass, because a job already present would make the Add below
               // throw.
               if (_live.ContainsKey(job))
                  throw new InvalidOperationException("This storage job already owns its evidence reservation.");
               roots = [.. _directories];
               live = new(_live);
               generation = _generation;
            }
            // Example: two live jobs plus this one, at 66 MiB each, start at 198 MiB before any
            // census charge is added.
            long charged = checked((live.Count + 1L) * _potential);
            foreach (var entry in roots) {
               string root = entry.Key;
               // Live jobs under this root are excluded from its census because their potential is
               // already in charged.
               var associated = live.Where(p => p.Value == root).Select(p => p.Key).ToHashSet();
               if (entry.Value is { } entryBackend)
                  StorageEvidenceRetention.ApplyPolicy(root, entryBackend, associated, ct);
               // An injected census replaces StorageEvidenceAccounting and receives no backend.
               var inventory = _census is null ? StorageEvidenceAccounting.Census(root, associated, ct, entry.Value) : _census(root, associated, ct);
               if (!inventory.Complete)
                  throw new IOException(inventory.Problem ?? "Storage history accounting is still incomplete.");
               charged = checked(charged + inventory.ChargedBytes);
            }
            // Over the limit, the oldest evidence in the first backed root that can prune is
            // removed, and the whole estimate is redone.
            if (charged > _limit) {
               bool pruned = false;
               foreach (var entry in roots)
                  if (entry.Value is not null) {
                     var associated = live.Where(p => p.Value == entry.Key).Select(p => p.Key).ToHashSet();
                     if (StorageEvidenceRetention.PruneOldest(entry.Key, entry.Value, associated, ct)) {
                        pruned = true;
                        break;
                     }
                  }
               if (pruned)
                  continue;
            }
            lock (_lock) {
               // A changed generation means the estimate is stale, so the loop computes it again.
               if (_generation != generation)
                  continue;
               // Reached only when nothing could be pruned, so the limit is final for this
               // estimate.
               if (charged > _limit)
                  throw new StorageEvidenceLimitException();
               _live.Add(job, directory);
               _generation++;
               return new Reservation(this, job);
            }
         }
      } finally {
         _admission.Release();
      }
   }
   private void Retire(Guid job) {
      lock (_lock)
         if (_live.Remove(job))
            _generation++;
   }
   private sealed class Reservation(StorageEvidenceBudget budget, Guid job) : IDisposable {
      /// <summary>
      /// Exchange clears the budget reference, so a second Dispose does nothing.
      /// </summary>
      public void Dispose() => Interlocked.Exchange(ref budget, null)?.Retire(job);
   }
}
internal sealed class StorageEvidenceLimitException() : IOException("The storage-history allowance is full. Review retained storage changes before starting another transform.");
internal sealed record StorageEvidenceObservation(string DirectoryIdentity, string Identity, long ByteLength);
