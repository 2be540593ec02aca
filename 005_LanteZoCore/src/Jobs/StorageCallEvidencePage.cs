/*
 * Holds one immutable page of storage history calls, with paging values and optional action,
 * scope, revision and consent settings.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

public sealed record StorageCallEvidencePage(
    StorageJournalPrefix Prefix,
    System.Collections.Immutable.ImmutableArray<StorageHistoryCall> Calls,
    bool More,
    long AfterCall,
    long NextAfterCall,
    long RetainedBytes) {
    /// <summary>
    /// These init-only properties are outside the positional list, so the constructor and
    /// Deconstruct skip them, but record equality still compares them.
    /// </summary>
    public StorageAction Action { get; init; }
    public StorageScope Scope { get; init; }
    public Guid ReviewRevision { get; init; }
    public StorageEfsConsent EfsConsent { get; init; }
}
