/*
 * Bundles a journal read's collector, prefix, bytes consumed and whether the size limit stopped
 * it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed record StorageJournalReadResult(
    StorageTransformJournalCollector Collector,
    StorageJournalPrefix Prefix,
    long BytesRead,
    bool LimitReached);
