/*
 * Manages per-session scratch space by pairing a byte budget with a reference-counted private
 * directory. Each `Borrow` or `CreateArena` checks admission and then hands out one more directory
 * handle, which shares the same underlying directory and the same budget. Handles are counted in
 * one shared record. Only the handle whose disposal drops the count to zero closes the directory,
 * and then the quota lease, on a worker. If either close throws, the shared record goes to the
 * quarantine before the exception is rethrown. Every directory call takes the handle's own gate
 * and then the shared I/O lock, so calls through different handles are serialized.
 */
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Analysis;

/// <summary>Scratch lifecycle shared by sessions, with the exact primary
/// private directory retained until every borrowed workspace has retired.</summary>
internal sealed class AnalysisScratchWorkspace : IAnalysisScratchOwned
{
   private readonly AnalysisSharedPrivateDirectory _directory;
   private readonly AnalysisScratchBudget _budget;
   private bool _disposed;
   private readonly object _gate = new();

   /// <summary>Released analysis builds retain a 4 GiB per-session scratch admission zone.</summary>
   internal AnalysisScratchWorkspace(AnalysisPrivateDirectory directory) : this(
      directory, 4L * 1024 * 1024 * 1024, AnalysisScratchBudget.Shared) { }

   internal AnalysisScratchWorkspace(
      AnalysisPrivateDirectory directory,
      long sessionLimit,
      AnalysisScratchBudget profileBudget,
      AnalysisProfileQuota? quota = null,
      AnalysisResourceQuarantine? quarantine = null)
   {
      ArgumentNullException.ThrowIfNull(directory);
      ArgumentNullException.ThrowIfNull(profileBudget);
      // The limit is inclusive at both ends: from 1 byte up to 4 × 1024³ = 4,294,967,296 bytes.
      if (sessionLimit is < 1L or > 4L * 1024 * 1024 * 1024)
         throw new ArgumentOutOfRangeException(nameof(sessionLimit));
      // Retain the exact profile lease until the last shared directory handle is released.
      var borrowedQuota = quota?.Borrow();
      // The budget receives the caller's quota, while the directory receives the borrowed lease.
      // If either constructor throws, that lease is disposed before rethrowing. On success, the
      // lease is owned by the shared directory and closed with its last handle.
      try { _budget = new(sessionLimit, profileBudget, quota, quarantine); _directory = new(directory, borrowedQuota, quarantine); }
      catch { borrowedQuota?.Dispose(); throw; }
   }

   internal long ReservedBytes => _budget.ReservedBytes;
   internal AnalysisScratchBudget ReservationBudget => _budget;
   /// <summary>
   /// Used only by `Borrow`, so the child workspace charges reservations against the very same
   /// budget object as its parent.
   /// </summary>
   private AnalysisScratchWorkspace(AnalysisSharedPrivateDirectory directory, AnalysisScratchBudget budget)
   { _directory = directory; _budget = budget; }
   internal AnalysisScratchWorkspace Borrow()
   {
      lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this);
         // Admission is checked before a directory handle is taken, so a rejected admission leaves
         // the reference count unchanged.
         _budget.CheckAdmission();
         var borrowed = _directory.Borrow();
         try { return new(borrowed, _budget); } catch { borrowed.Dispose(); throw; } }
   }
   internal AnalysisScratchArena CreateArena()
   {
      lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this);
         _budget.CheckAdmission();
         var borrowed = _directory.Borrow();
         try { return new(borrowed, _budget, 4L * 1024 * 1024 * 1024); }
         catch (Exception ex) { if (!AnalysisCloseUnconfirmedException.IsPresent(ex)) borrowed.Dispose(); throw; } }
   }

   /// <summary>
   /// Releases only this workspace's directory handle; the budget is not disposed. The shared
   /// directory closes only when its last handle goes, and a second call returns at once.
   /// </summary>
   public void Dispose()
   { lock (_gate) { if (_disposed) return; _disposed = true; _directory.Dispose(); } }
}

internal sealed class AnalysisSharedPrivateDirectory : AnalysisPrivateDirectory
{
   private readonly Shared _shared;
   private bool _disposed;
   private readonly object _gate = new();

   internal AnalysisSharedPrivateDirectory(AnalysisPrivateDirectory directory, IDisposable? quota = null,
      AnalysisResourceQuarantine? quarantine = null) => _shared = new(directory, quota, quarantine ?? AnalysisResourceQuarantine.Shared);
   private AnalysisSharedPrivateDirectory(Shared shared) => _shared = shared;
   internal AnalysisSharedPrivateDirectory Borrow()
   { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); return BorrowRetained()!; } }
   /// <summary>
   /// Another handle while any handle, this one or a borrowed one, still holds the directory open;
   /// null once the last has closed it.
   /// </summary>
   internal AnalysisSharedPrivateDirectory? BorrowRetained()
   { lock (_shared.Lifetime) { if (_shared.References == 0) return null;
        // At most 257 live handles are allowed, counting the one made by the public constructor.
        if (_shared.References >= 257) throw new IOException("The private scratch directory lease limit was reached.");
        var borrowed = new AnalysisSharedPrivateDirectory(_shared); _shared.References++; return borrowed; } }
   private T Use<T>(Func<AnalysisPrivateDirectory, T> work)
   { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); lock (_shared.Io) return work(_shared.Directory); } }
   internal override void Verify() => Use(d => { d.Verify(); return true; });
   public override bool MatchesRoot(IAnalysisBackend root) => Use(d => d.MatchesRoot(root));
   internal override (UInt128 BudgetBytes, UInt128 AvailableBytes) Space() => Use(d => d.Space());
   internal override AnalysisPrivateScratchFile CreateScratch() => Use(d => d.CreateScratch());
   internal override AnalysisPrivateFile CreateStaging() => Use(d => d.CreateStaging());
   internal override AnalysisPrivateFile OpenRead(string name) => Use(d => d.OpenRead(name));
   internal override string[] Entries(CancellationToken cancellation) => Use(d => d.Entries(cancellation));
   public override void Dispose()
   {
      // The count is decremented under the lifetime lock, nested inside this handle's gate. The
      // close that follows holds only the I/O lock, so it waits for every running call made
      // through any handle.
      bool last; lock (_gate) { if (_disposed) return; _disposed = true; lock (_shared.Lifetime) last = --_shared.References == 0; }
      if (last) lock (_shared.Io)
      {
        try { AnalysisIo.CloseOnWorker(_shared.Directory); }
        catch { _shared.Quarantine.Hold(_shared); throw; }
        if (_shared.Quota is { } quota) try { AnalysisIo.CloseOnWorker(quota); }
        catch { _shared.Quarantine.Hold(_shared); throw; }
      }
   }

   private sealed class Shared(AnalysisPrivateDirectory directory, IDisposable? quota,
      AnalysisResourceQuarantine quarantine)
   {
      internal readonly AnalysisPrivateDirectory Directory = directory;
      internal readonly IDisposable? Quota = quota;
      internal readonly AnalysisResourceQuarantine Quarantine = quarantine;
      internal readonly object Lifetime = new(), Io = new();
      /// <summary>
      /// Starts at 1 for the handle created by the public constructor; each `BorrowRetained` adds 1
      /// and each first `Dispose` subtracts 1.
      /// </summary>
      internal int References = 1;
   }
}
