/*
 * Keeps the newest durable facts for each transaction nonce across eight recipe kinds: base
 * transaction, content update, content cleanup, recovery, restoration, creation cleanup, exchange
 * update and discard. Each kind has its own dictionary keyed by nonce. Every Accept method runs
 * its matching ValidateNext first and writes only if that check passes, so a rejected record
 * leaves the stored state unchanged. The validators enforce two kinds of rule: which recipes
 * exclude or require one another for the same nonce, and that the journal is still writable. The
 * RequireCurrent methods confirm that a caller holds the exact stored object, and Snapshot exports
 * everything as read-only copies.
 */
using System.Runtime.CompilerServices;

namespace LanteZo.Core.Archives;

internal sealed class ArchiveTransactionCollector
{
	/// <summary>
	/// Limits the number of distinct nonces in latest. A nonce that is already stored can still be
	/// updated at the limit; with 16 stored, a seventeenth new nonce is rejected while the existing
	/// 16 keep advancing.
	/// </summary>
	private const int MaxTransactions = 16;

	/// <summary>
	/// Each Accept replaces the entry for its nonce, so only the newest base facts per transaction
	/// survive. The other dictionaries below follow the same rule for their own recipe kind.
	/// </summary>
	private readonly Dictionary<Guid, ArchiveTransactionFacts> latest = new();
	private readonly Dictionary<Guid, ArchiveContentUpdateFacts> content = new();
	private readonly Dictionary<Guid, ArchiveContentCleanupFacts> cleanup = new();
	private readonly Dictionary<Guid, ArchiveContentRecoveryFacts> recovery = new();
	private readonly Dictionary<Guid, ArchiveContentRestorationFacts> restoration = new();
	private readonly Dictionary<Guid, ArchiveCreationCleanupFacts> creationCleanup = new();
	private readonly Dictionary<Guid, ArchiveExchangeUpdateFacts> exchange = new();
	private readonly Dictionary<Guid, ArchiveDiscardFacts> discard = new();
	/// <summary>
	/// Set by any successful Accept. Snapshot uses it so that a damaged flag alone, with nothing
	/// accepted, produces no reason.
	/// </summary>
	private bool hasRecords;
	/// <summary>
	/// Once set, every validation and RequireCurrent check throws. Nothing in this class clears it
	/// again.
	/// </summary>
	private bool damaged;
	private bool legacy;
	private bool began;
	private bool ended;
	private int? headerVersion;
	private string? problem;

	public bool RequiresReview => Snapshot.RequiresReview;
	/// <summary>
	/// Each read copies every dictionary into a new array, so a snapshot already handed out does
	/// not change when later records are accepted. The facts objects inside it are still the stored
	/// references.
	/// </summary>
	public ArchiveTransactionRecovery Snapshot
	{
		get
		{
			var last = latest.Values.ToArray();
			string? reason = problem;
			// The reason is chosen in order: an explicit problem first, then the legacy message,
			// then the damage message. The damage message needs hasRecords as well, so a journal
			// marked damaged before any record was accepted reports a null reason.
			if (reason is null)
			{
				reason = legacy
					? "This legacy archive journal lacks complete provenance evidence; retain its recorded artifacts for archive-specific review."
					: hasRecords && damaged
						? "The archive transaction journal contains damaged or incomplete records."
						: null;
			}
			return new(
				Array.AsReadOnly(last), hasRecords, reason)
			{
				ContentUpdates = Array.AsReadOnly(content.Values.ToArray()),
				ContentCleanups = Array.AsReadOnly(cleanup.Values.ToArray()),
				ContentRecoveries = Array.AsReadOnly(recovery.Values.ToArray()),
				ContentRestorations = Array.AsReadOnly(restoration.Values.ToArray()),
				CreationCleanups = Array.AsReadOnly(creationCleanup.Values.ToArray()),
				ExchangeUpdates = Array.AsReadOnly(exchange.Values.ToArray()),
				Discards = Array.AsReadOnly(discard.Values.ToArray())
			};
		}
	}
	public void DamagedRecord() => damaged = true;
	public void ValidateNext(ArchiveTransactionFacts facts)
	{
		// The checks run in a fixed order: writability first, then the recipes that freeze the
		// base facts. Only after those come the count limit and the phase validation of the facts
		// themselves.
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		if (content.ContainsKey(facts.Nonce)) throw new InvalidOperationException("A content-update recipe has frozen this preparation.");
		if (exchange.ContainsKey(facts.Nonce)) throw new InvalidOperationException("An exchange-update recipe has frozen this preparation.");
		if (discard.ContainsKey(facts.Nonce)) throw new InvalidOperationException("A discard has frozen this unpublished preparation.");
		// After a creation cleanup is recorded, the base facts may only move to a terminal phase.
		// Committed additionally needs the cleanup to be resolved. CommittedWithRetainedArtifacts
		// needs the unresolved paths to equal, in order, the cleanup artifacts after the first
		// ReviewedCount; with artifacts [a, b, c] and ReviewedCount 1, the unresolved paths must
		// be exactly [b, c].
		if (creationCleanup.TryGetValue(facts.Nonce, out var cleanupFacts))
		{
			bool terminal = facts.Phase is ArchiveTransactionPhase.Committed or ArchiveTransactionPhase.CommittedWithRetainedArtifacts;
			if (!terminal || (facts.Phase == ArchiveTransactionPhase.Committed && !cleanupFacts.IsResolved) ||
				(facts.Phase == ArchiveTransactionPhase.CommittedWithRetainedArtifacts &&
				 !facts.UnresolvedArtifacts.SequenceEqual(
					cleanupFacts.Artifacts.Skip(cleanupFacts.ReviewedCount).Select(artifact => artifact.Path))))
				throw new InvalidOperationException("Creation cleanup has frozen this publication until all sidecars are reconciled.");
			cleanupFacts.ValidatePreparation(facts);
		}
		if (!latest.ContainsKey(facts.Nonce) && latest.Count >= MaxTransactions) throw new ArgumentException("Too many archive transactions.");
		// For the first record of a nonce, ValidateAfter receives null as the previous facts.
		facts.ValidateAfter(latest.GetValueOrDefault(facts.Nonce));
	}
	public void Accept(ArchiveTransactionFacts facts)
	{
		ValidateNext(facts);
		latest[facts.Nonce] = facts;
		hasRecords = true;
	}

	internal void ValidateNextContent(ArchiveContentUpdateFacts facts)
	{
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		// The content history is frozen once either a recovery or a restoration exists. Current
		// throws when no base facts exist, so the base transaction must already have been
		// accepted.
		if (recovery.ContainsKey(facts.Nonce) || restoration.ContainsKey(facts.Nonce)) throw new InvalidOperationException("Recovery has frozen the original content-update history.");
		if (discard.ContainsKey(facts.Nonce)) throw new InvalidOperationException("A discard has frozen this unpublished preparation.");
		facts.ValidateAfter(Current(facts.Nonce), content.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptContent(ArchiveContentUpdateFacts facts)
	{
		ValidateNextContent(facts);
		content[facts.Nonce] = facts;
		hasRecords = true;
	}

	internal void ValidateNextExchange(ArchiveExchangeUpdateFacts facts)
	{
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		// A preparation may carry only one publication recipe. Content, creation cleanup and
		// discard each block an exchange update.
		if (content.ContainsKey(facts.Nonce) || creationCleanup.ContainsKey(facts.Nonce) || discard.ContainsKey(facts.Nonce))
			throw new InvalidOperationException("Another publication recipe already owns this preparation.");
		facts.ValidateAfter(Current(facts.Nonce), exchange.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptExchange(ArchiveExchangeUpdateFacts facts)
	{
		ValidateNextExchange(facts);
		exchange[facts.Nonce] = facts;
		hasRecords = true;
	}
	internal void RequireCurrentExchange(ArchiveExchangeUpdateFacts facts)
	{
		// This compares by reference, not by value. An equal copy is rejected, and a newer
		// accepted record makes any older reference stale.
		if (problem is not null || damaged || !ReferenceEquals(exchange.GetValueOrDefault(facts.Nonce), facts))
			throw new InvalidOperationException("The supplied exchange-update facts are not the current durable facts.");
	}
	internal void RequireCurrentContent(ArchiveContentUpdateFacts facts)
	{
		if (problem is not null || damaged || !ReferenceEquals(content.GetValueOrDefault(facts.Nonce), facts)) throw new InvalidOperationException("The supplied content-update facts are not the current durable parent facts.");
	}
	internal void ValidateNextCleanup(ArchiveContentCleanupFacts facts)
	{
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		if (recovery.ContainsKey(facts.Nonce) || restoration.ContainsKey(facts.Nonce)) throw new InvalidOperationException("Recovery has frozen the original cleanup history.");
		// A cleanup is checked against both the base facts and the stored content facts, so a
		// content update has to come first.
		if (!content.TryGetValue(facts.Nonce, out var contentFacts)) throw new ArgumentException("Cleanup requires an existing content transaction.");
		facts.ValidateAfter(Current(facts.Nonce), contentFacts, cleanup.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptCleanup(ArchiveContentCleanupFacts facts)
	{
		ValidateNextCleanup(facts);
		cleanup[facts.Nonce] = facts;
		hasRecords = true;
	}

	internal void ValidateNextCreationCleanup(ArchiveCreationCleanupFacts facts)
	{
		if (problem is not null || damaged || content.ContainsKey(facts.Nonce) || discard.ContainsKey(facts.Nonce))
			throw new InvalidOperationException("The creation cleanup journal is not writable.");
		facts.ValidateAfter(Current(facts.Nonce), creationCleanup.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptCreationCleanup(ArchiveCreationCleanupFacts facts)
	{
		ValidateNextCreationCleanup(facts);
		creationCleanup[facts.Nonce] = facts;
		hasRecords = true;
	}
	internal void ValidateNextDiscard(ArchiveDiscardFacts facts)
	{
		// A discard works both ways: it is refused once any publication recipe exists, and once
		// accepted it blocks later base, content and creation-cleanup records.
		if (problem is not null || damaged || content.ContainsKey(facts.Nonce) || exchange.ContainsKey(facts.Nonce) || creationCleanup.ContainsKey(facts.Nonce))
			throw new InvalidOperationException("Only an unpublished preparation without another recipe can be discarded.");
		facts.ValidateAfter(Current(facts.Nonce), discard.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptDiscard(ArchiveDiscardFacts facts)
	{
		ValidateNextDiscard(facts);
		discard[facts.Nonce] = facts;
		hasRecords = true;
	}
	/// <summary>
	/// Returns null when no discard exists, but still throws when the journal is not writable.
	/// </summary>
	internal ArchiveDiscardFacts? CurrentDiscard(Guid nonce)
	{
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		return discard.GetValueOrDefault(nonce);
	}
	internal void RequireCurrentDiscard(ArchiveDiscardFacts facts)
	{
		if (problem is not null || damaged || !ReferenceEquals(discard.GetValueOrDefault(facts.Nonce), facts))
			throw new InvalidOperationException("The supplied discard facts are not the current durable facts.");
	}

	internal void RequireCurrentCreationCleanup(ArchiveCreationCleanupFacts facts)
	{
		if (problem is not null || damaged || !ReferenceEquals(creationCleanup.GetValueOrDefault(facts.Nonce), facts))
			throw new InvalidOperationException("The supplied creation cleanup facts are not current durable facts.");
	}
	internal void RequireCurrentCleanup(ArchiveContentCleanupFacts facts)
	{
		if (problem is not null || damaged || !ReferenceEquals(cleanup.GetValueOrDefault(facts.Nonce), facts)) throw new InvalidOperationException("The supplied cleanup facts are not the current durable parent facts.");
	}
	internal void ValidateNextRecovery(ArchiveContentRecoveryFacts facts)
	{
		if (problem is not null || damaged) throw new InvalidOperationException("The archive transaction journal is not writable.");
		// The existing restoration is passed along as well, so the recovery facts can be validated
		// against a restoration that came earlier.
		if (!content.TryGetValue(facts.Nonce, out var contentFacts) || !cleanup.TryGetValue(facts.Nonce, out var cleanupFacts))
			throw new ArgumentException("Recovery requires the recorded content and sealed artifact catalog.");
		facts.ValidateAfter(Current(facts.Nonce), contentFacts, cleanupFacts, recovery.GetValueOrDefault(facts.Nonce), restoration.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptRecovery(ArchiveContentRecoveryFacts facts)
	{
		ValidateNextRecovery(facts);
		recovery[facts.Nonce] = facts;
		hasRecords = true;
	}
	internal void RequireCurrentRecovery(ArchiveContentRecoveryFacts facts)
	{
		if (problem is not null || damaged || !ReferenceEquals(recovery.GetValueOrDefault(facts.Nonce), facts))
			throw new InvalidOperationException("The supplied recovery facts are not the current durable parent facts.");
	}
	internal void ValidateNextRestoration(ArchiveContentRestorationFacts facts)
	{
		// Restoration is refused once any recovery exists. Recovery, however, still accepts an
		// earlier restoration, so a restoration may come before a recovery but not after one.
		if (problem is not null || damaged || recovery.ContainsKey(facts.Nonce)) throw new InvalidOperationException("Cleanup reconciliation has frozen archive restoration history.");
		if (!content.TryGetValue(facts.Nonce, out var contentFacts) || !cleanup.TryGetValue(facts.Nonce, out var cleanupFacts))
			throw new ArgumentException("Restoration requires the recorded content and sealed artifact catalog.");
		facts.ValidateAfter(Current(facts.Nonce), contentFacts, cleanupFacts, restoration.GetValueOrDefault(facts.Nonce));
	}
	internal void AcceptRestoration(ArchiveContentRestorationFacts facts)
	{
		ValidateNextRestoration(facts);
		restoration[facts.Nonce] = facts;
		hasRecords = true;
	}

	internal void RequireCurrent(ArchiveTransactionFacts facts)
	{
		// A nonce that already has a content or exchange recipe is rejected here even when the
		// reference matches the stored base facts.
		if (problem is not null || damaged || content.ContainsKey(facts.Nonce) || exchange.ContainsKey(facts.Nonce) ||
			!ReferenceEquals(latest.GetValueOrDefault(facts.Nonce), facts))
			throw new InvalidOperationException("The supplied archive facts are not the current durable parent facts.");
	}
	/// <summary>
	/// Throws instead of returning null, which makes accepted base facts a precondition for every
	/// recipe validator that calls it.
	/// </summary>
	internal ArchiveTransactionFacts Current(Guid nonce) =>
		latest.GetValueOrDefault(nonce) ?? throw new InvalidOperationException("The archive transaction has no durable parent facts.");
	internal ArchiveExchangeUpdateFacts CurrentExchange(Guid nonce) =>
		exchange.GetValueOrDefault(nonce) ?? throw new InvalidOperationException("The archive exchange update has no durable facts.");
	internal ArchiveContentUpdateFacts CurrentContent(Guid nonce) =>
		content.GetValueOrDefault(nonce) ?? throw new InvalidOperationException("The archive content update has no durable parent facts.");

}
