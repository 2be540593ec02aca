using LanteZo.Core.FileSystem;
using LanteZo.Core.Operations;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// The checksum worker: hashes the run's files one by one through a handle held for the whole
    /// read, publishing each file's digests or problem under the run's lock. Current and
    /// CurrentBytes are only counters the terminal thread reads for its progress line. Stopping
    /// leaves the files not yet reached without a result.
    /// </summary>
    private void HashAll(HashRun run)
    {
        var buffer = new byte[1 << 20];
        try
        {
            for (var index = 0; index < run.Files.Count && !run.Stop.IsCancellationRequested; index++)
            {
                var file = run.Files[index];
                Interlocked.Exchange(ref run.CurrentBytes, 0);
                Volatile.Write(ref run.Current, index);
                IReadOnlyDictionary<ChecksumKind, string>? hashes = null;
                string? problem = null;
                try
                {
                    using var source = HeldContentSource.Open(file.Path);
                    hashes = Hash(source, run.Kinds, buffer, run);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    problem = error.Message;
                }
                lock (run)
                {
                    file.Hashes = hashes;
                    file.Problem = problem;
                }
            }
        }
        finally
        {
            run.Finished = true;
            var end = new HashRefreshEnd { run = run, session = this };
            if (!_owner.TryPost(end.Finished)) run.Refresh?.Dispose();
        }
    }
}
