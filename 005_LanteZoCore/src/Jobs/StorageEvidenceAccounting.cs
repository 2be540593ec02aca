/*
 * Measures how many bytes of storage-journal evidence a directory holds and how much of the
 * history allowance that evidence still charges, and returns the totals as a
 * StorageHistoryAccounting. Census hands the work to QualifiedCensus when a backend is supplied.
 * Otherwise it walks the file system itself: first the job journals, then the review artifacts in
 * the reviewed subdirectory. Each review-pending journal charges up to 2 MiB, less the bytes
 * already retained for its job. I/O, access and overflow failures end the scan and mark the result
 * incomplete with the first problem message, while cancellation still propagates.
 */
using System.IO;
using System.Runtime.CompilerServices;
namespace LanteZo.Core.Jobs;
internal static class StorageEvidenceAccounting {
   /// <summary>
   /// Jobs in live are still counted as candidates, but their journals are neither sized nor
   /// charged, because StorageEvidenceBudget already charges each live job a fixed potential.
   /// </summary>
   internal static StorageHistoryAccounting Census(string directory, IReadOnlySet<Guid>? live, CancellationToken ct, StorageEvidenceBackend? backend = null) {
      if (backend is not null)
         return QualifiedCensus(directory, live, backend, ct);
      if (Core.State.ProcessAuthority.IsElevatedOrRoot)
         throw new IOException("Storage history must be accounted in the normal user process.");
      long total = 0, charged = 0;
      long candidates = 0, proof = 0, reviewArtifacts = 0;
      bool complete = true;
      string? problem = null;
      // The cursor lane spans the whole scan, and each journal or counted artifact enters its own
      // envelope lane; using releases both.
      using var cursor = StorageEvidenceLanes.EnterCursor(ct);
      try {
         foreach (string path in Journals(directory)) {
            ct.ThrowIfCancellationRequested();
            using var envelope = StorageEvidenceLanes.EnterEnvelope(ct);
            candidates++;
            bool owned = StorageJournalPolicy.TryJobId(Path.GetFileName(path), out var job);
            // A duplicate claim throws inside the try, so the catch below ends the scan and
            // returns an incomplete result instead of propagating.
            if (owned && HasOtherJournal(directory, path, job, ct))
               throw new IOException("More than one storage journal claims the same job identity; review is required.");
            if (owned && live is not null && live.Contains(job))
               continue;
            // Size and timestamps are captured before the read and compared after it, so a journal
            // rewritten mid-read is reported instead of charged from stale content.
            var before = OrdinaryFile(path);
            total = checked(total + before.Length);
            bool reviewPending = true;
            // Unowned journals and journals over 64 MiB are never parsed and stay review-pending,
            // so they are charged in full.
            if (owned && before.Length <= 64L << 20) {
               // FileShare.ReadWrite lets a writer keep the journal open while it is read.
               using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
               reviewPending = StorageTransformJournalReader.Read(stream, job, cancellation: ct).Collector.ReviewPending;
            }
            var afterStat = OrdinaryFile(path);
            if (before.Length != afterStat.Length || before.LastWriteTimeUtc != afterStat.LastWriteTimeUtc
                || before.CreationTimeUtc != afterStat.CreationTimeUtc)
               throw new IOException("Storage evidence changed during accounting; check history again.");
            // Example: a pending journal whose job has 512 KiB of reviewed artifacts charges 2 MiB
            // − 512 KiB = 1.5 MiB; with 2 MiB or more retained it charges 0.
            long associated = owned ? AssociatedBytes(directory, job, ct) : 0;
            if (reviewPending) {
               proof++;
               charged = checked(charged + Math.Max(0, (2L << 20) - associated));
            }
            if (!owned) {
               complete = false;
               // ??= keeps only the first problem found, so later ones do not overwrite it.
               problem ??= "A storage journal has an unrecognized identity; review is required.";
            }
         }
         // Only names accepted by IsReviewArtifact are counted, and their bytes join total whether
         // or not they are owned.
         foreach (string path in Files(Path.Join(directory, "reviewed"), "*")) {
            ct.ThrowIfCancellationRequested();
            string leaf = Path.GetFileName(path);
            if (!StorageJournalPolicy.IsReviewArtifact(leaf))
               continue;
            using var envelope = StorageEvidenceLanes.EnterEnvelope(ct);
            reviewArtifacts++;
            bool owned = StorageJournalPolicy.TryArtifactJobId(leaf, out var job);
            total = checked(total + OrdinaryFile(path).Length);
            // An artifact whose name has no job, or whose job no longer has a journal, needs
            // reconciliation and makes the census incomplete.
            if (!owned || !HasJournal(directory, job, ct)) {
               complete = false;
               problem ??= "Unassociated storage review artifacts require reconciliation.";
            }
         }
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException) {
         complete = false;
         problem ??= "Storage history accounting could not finish: " + ex.Message;
      }
      return new StorageHistoryAccounting(total, charged, candidates, proof, reviewArtifacts, complete, problem);
   }

   /// <summary>
   /// C# forbids yield return inside a try that has a catch, so the enumerator is obtained in a
   /// separate try; a missing directory then yields nothing instead of failing the census.
   /// </summary>
   private static IEnumerable<string> Files(string directory, string pattern) {
      IEnumerator<string> entries;
      try {
         entries = Directory.EnumerateFileSystemEntries(directory, pattern).GetEnumerator();
      } catch (DirectoryNotFoundException) {
         yield break;
      }
      using (entries)
         while (entries.MoveNext())
            yield return entries.Current;
   }

   /// <summary>
   /// A journal candidate must match job-* and also pass StorageJournalPolicy.IsCandidate.
   /// </summary>
   private static IEnumerable<string> Journals(string directory)
      => Files(directory, "job-*").Where(StorageJournalPolicy.IsCandidate);

   private static FileInfo OrdinaryFile(string path) {
      var info = new FileInfo(path);
      // Refresh forces a fresh stat, so the before/after comparison in Census sees current values.
      info.Refresh();
      // Rejects anything missing, a directory, a reparse point or a link, so only plain files are
      // measured.
      if (!info.Exists || info.Length < 0
         || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || info.LinkTarget is not null)
         throw new IOException("Storage evidence is missing or is not an ordinary file.");
      return info;
   }

   /// <summary>
   /// Sums the reviewed artifacts whose names map to job, capped at 2 MiB, the most a single
   /// journal can be charged.
   /// </summary>
   private static long AssociatedBytes(string directory, Guid job, CancellationToken ct) {
      long total = 0;
      foreach (string path in Files(Path.Join(directory, "reviewed"), "*")) {
         ct.ThrowIfCancellationRequested();
         if (StorageJournalPolicy.TryArtifactJobId(Path.GetFileName(path), out var candidate) && candidate == job)
            total = checked(total + OrdinaryFile(path).Length);
      }
      return Math.Min(total, 2L << 20);
   }

   /// <summary>
   /// Census calls this once per artifact, so each call enumerates the journal directory again.
   /// </summary>
   private static bool HasJournal(string directory, Guid job, CancellationToken ct) {
      foreach (string path in Journals(directory)) {
         ct.ThrowIfCancellationRequested();
         if (StorageJournalPolicy.TryJobId(Path.GetFileName(path), out var candidate) && candidate == job)
            return true;
      }
      return false;
   }

   /// <summary>
   /// Paths are compared ordinally, so the journal being inspected does not count as its own
   /// duplicate.
   /// </summary>
   private static bool HasOtherJournal(string directory, string original, Guid job, CancellationToken ct) {
      foreach (string path in Journals(directory)) {
         ct.ThrowIfCancellationRequested();
         if (!path.Equals(original, StringComparison.Ordinal)
            && StorageJournalPolicy.TryJobId(Path.GetFileName(path), out var candidate) && candidate == job)
            return true;
      }
      return false;
   }

   /// <summary>
   /// Does the same accounting through the backend. Every observation is tied to the directory
   /// identity read first, and cursor entries, journal observations and artifact rows must agree on
   /// identity and length, or the scan stops as changed.
   /// </summary>
   private static StorageHistoryAccounting QualifiedCensus(string directory, IReadOnlySet<Guid>? live, StorageEvidenceBackend backend, CancellationToken ct) {
      long total = 0, charged = 0;
      long candidates = 0, proof = 0, reviewArtifacts = 0;
      bool complete = true;
      string? problem = null;
      string identity;
      try {
         using var inventory = backend.OpenArtifacts(directory, ct);
         identity = inventory.DirectoryIdentity;
      } catch (FileNotFoundException) {
         return new StorageHistoryAccounting(0, 0, 0, 0, 0, true, null);
      }
      var observedJobNames = new HashSet<Guid>();
      try {
         foreach (var entry in StorageEvidenceCursor.Entries(backend, directory, false, identity, ct)) {
            string leaf = entry.Leaf;
            if (!StorageJournalPolicy.IsCandidate(leaf))
               continue;
            ct.ThrowIfCancellationRequested();
            candidates++;
            bool owned = StorageJournalPolicy.TryJobId(leaf, out var job);
            // Add returns false when two journals name one job; the set is also bounded at one
            // million entries.
            if (owned && (!observedJobNames.Add(job) || observedJobNames.Count > 1_000_000))
               throw new IOException("Storage journal identity accounting is duplicate or exceeds its bounded observation limit.");
            if (!owned || live is null || !live.Contains(job)) {
               var first = backend.ObserveJournal(directory, leaf, ct);
               if (first.DirectoryIdentity != identity || first.Identity != entry.Identity || first.ByteLength != entry.ByteLength)
                  throw new IOException("The storage cursor entry changed during accounting.");
               total = checked(total + first.ByteLength);
               bool reviewPending = true;
               try {
                  using var evidence = backend.OpenJournal(directory, leaf, ct);
                  var status = JournalRecovery.ReadStorageReviewStatus(evidence, ct);
                  if (status.Current.DirectoryIdentity != identity || status.Current.Evidence.Identity != first.Identity
                     || status.Current.Evidence.ByteLength != first.ByteLength)
                     throw new IOException("The storage journal changed during accounting.");
                  // A readable journal supplies its recorded association id, which replaces the
                  // job parsed from its name for the artifact lookup below.
                  job = status.Current.AssociationId;
                  reviewPending = status.ReviewPending;
               } catch (IOException ex) when (unchecked((uint)(ex.HResult & 0xFFFF) - 32u) <= 1) { }
               using (var artifacts = backend.OpenArtifacts(directory, ct)) {
                  Require(artifacts, identity);
                  // The query is bounded at 4096 rows, and any larger result is rejected.
                  var rows = artifacts.Artifacts(job, 4096, ct);
                  if (rows.Count > 4096)
                     throw new IOException("The artifact inventory exceeds its bounded allowance.");
                  long retained = rows.Aggregate(0L, (sum, item) => checked(sum + item.ByteLength));
                  if (reviewPending) {
                     proof++;
                     // Retained bytes are not capped here; Math.Max stops the charge from going
                     // below zero once 2 MiB or more is retained.
                     charged = checked(charged + Math.Max(0, (2L << 20) - retained));
                  }
                  if (!owned) {
                     complete = false;
                     problem ??= "An unrecognized storage journal name requires review.";
                  }
               }
            }
         }
         // The second cursor pass, with its flag set to true, covers the review artifacts.
         foreach (var entry in StorageEvidenceCursor.Entries(backend, directory, true, identity, ct)) {
            ct.ThrowIfCancellationRequested();
            string leaf = entry.Leaf;
            if (!StorageJournalPolicy.IsReviewArtifact(leaf))
               continue;
            reviewArtifacts++;
            if (!StorageJournalPolicy.TryArtifactJobId(leaf, out var job)) {
               // An unparseable artifact has no job to query, so its size comes from the cursor
               // entry.
               total = checked(total + entry.ByteLength);
               complete = false;
               problem ??= "An unassociated storage artifact requires review.";
               continue;
            }
            using var inventory = backend.OpenArtifacts(directory, ct);
            Require(inventory, identity);
            var rows = inventory.Artifacts(job, 4096, ct);
            if (rows.Count > 4096)
               throw new IOException("The storage artifact inventory exceeds its bounded allowance.");
            // The artifact must still appear in its job's inventory with the identity and length
            // the cursor saw.
            var artifact = rows.SingleOrDefault(i => i.Leaf == leaf) ?? throw new IOException("A storage artifact changed during accounting.");
            if (artifact.Identity != entry.Identity || artifact.ByteLength != entry.ByteLength)
               throw new IOException("The storage artifact cursor entry changed.");
            total = checked(total + artifact.ByteLength);
            // An artifact whose job still has a journal counts as associated and needs no
            // retention check.
            if (inventory.JournalExists(StorageJournalPolicy.FileName(DateTime.UnixEpoch, job), job, ct))
               continue;
            bool retained = false;
            // Otherwise the artifact is retained only if a parsed, non-overflowing ack row gives a
            // snapshot that names it as the acknowledgment or the report, with matching identity
            // and length.
            foreach (var item in rows) {
               if ((!StorageReviewNames.TryParse(item.Leaf, out _, out var kind, out _, out bool overflow) || kind != "ack") || overflow)
                  continue;
               var snapshot = JournalRecovery.ReadRetainedStorageReview(inventory, item, ct);
               if (snapshot is not null && ((snapshot.AcknowledgmentLeaf == leaf && snapshot.AcknowledgmentEvidence.Identity == artifact.Identity
                  && snapshot.AcknowledgmentEvidence.ByteLength == artifact.ByteLength) || (snapshot.Acknowledgment.ReportLeaf == leaf
                  && snapshot.Acknowledgment.ReportEvidence.Identity == artifact.Identity && snapshot.Acknowledgment.ReportEvidence.ByteLength == artifact.ByteLength))) {
                  retained = true;
                  break;
               }
            }
            if (!retained) {
               complete = false;
               problem ??= "Unassociated storage review artifacts require reconciliation.";
            }
         }
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException) {
         complete = false;
         problem ??= "Storage history accounting could not finish: " + ex.Message;
      }
      return new StorageHistoryAccounting(total, charged, candidates, proof, reviewArtifacts, complete, problem);
   }

   /// <summary>
   /// Rejects an inventory that is not owned or that reports a directory identity other than the
   /// one fixed at the start.
   /// </summary>
   private static void Require(StorageReviewArtifacts evidence, string expected) {
      if (!evidence.IsOwned || evidence.DirectoryIdentity != expected)
         throw new IOException("The storage namespace changed during accounting.");
   }
}
