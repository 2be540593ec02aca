using LanteZo.Core.Archives;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Opens the read view of an archive that may need its password, off the owner's loop on the
    /// archive's device lane. Without a password an encrypted archive asks for one; a wrong one
    /// asks again (Retry). The view that opens owns the password it was opened with; a password
    /// that opened nothing is disposed here. A given password is tried before any is asked for.
    /// Every attempt ends through FinishArchiveRead.
    /// </summary>
    private async Task PrepareArchiveReadAsync(ArchiveReadAttempt attempt, ArchiveJobPassword? password = null)
    {
        var read = new ArchiveRead { session = this, attempt = attempt };
        var token = attempt.Stop.Token;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                read.password = password;
                var answer = new TaskCompletionSource<ArchiveJobPassword?>(TaskCreationOptions.RunContinuationsAsynchronously);
                var ask = new ArchivePasswordAsk { answer = answer, read = read };
                try
                {
                    var ready = await _io.RunOwned(ArchiveLane(attempt.Location), IoPriority.Interactive, read.Open, token)
                        .ConfigureAwait(false);
                    if (!_owner.TryPost(new ArchiveReadReady { ready = ready, ask = ask }.Complete)) ready.Dispose();
                    return;
                }
                catch (ArchiveReadPasswordRequiredException) when (password is null) { }
                catch (InvalidDataException) when (password is not null)
                {
                    password.Dispose();
                    attempt.Retry = true;
                }
                catch
                {
                    password?.Dispose();
                    throw;
                }
                if (!_owner.TryPost(ask.Ask)) return;
                using (token.Register(ask.Decline))
                    password = await answer.Task.ConfigureAwait(false);
                // Declined, cancelled or superseded: the current folder is kept.
                if (password is null) return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { password?.Dispose(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(new ArchiveReadFailed { error = error, read = read }.Show);
        }
        finally
        {
            if (!_owner.TryPost(read.Finish)) attempt.Stop.Dispose();
        }
    }
}
