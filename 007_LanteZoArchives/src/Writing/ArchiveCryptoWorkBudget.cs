/*
 * Caps the total key-derivation rounds and hashed bytes for one job across every password use that
 * shares the instance. Reserve either adds both amounts under a lock or throws InputTooLarge and
 * leaves both counters unchanged.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed class ArchiveCryptoWorkBudget(long maxRounds = 67108864L,
    long maxHashBytes = 8589934592L) {
    private readonly long _maxRounds = maxRounds, _maxHashBytes = maxHashBytes;
    private readonly object _gate = new();
    internal long Rounds { get; private set; }
    internal long HashBytes { get; private set; }
    internal void Reserve(long rounds, long bytes) {
        lock (_gate) {
            // The remaining allowance is compared by subtraction, so the additions cannot
            // overflow; negative requests or limits are rejected. Example: with 67108864 max
            // rounds and 67108000 used, a request for 1000 fails.
            if (_maxRounds < 0 || _maxHashBytes < 0 || rounds < 0 || bytes < 0 ||
                rounds > _maxRounds - Rounds || bytes > _maxHashBytes - HashBytes)
                throw new ArchiveWriteException(ArchiveWriteReason.InputTooLarge,
                    "The archive password derivation exceeds this job's work budget.");
            Rounds += rounds; HashBytes += bytes;
        }
    }
}
