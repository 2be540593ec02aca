namespace LanteZo.Terminal;

/// <summary>
/// Cancellation for terminal-owned background reads that must stop when the terminal is lost:
/// every source handed out is cancelled by <see cref="CancelAll"/>.
/// </summary>
internal static class TerminalCancellationSource
{
    private static CancellationTokenSource _lost = new();

    /// <summary>A source of its own, also cancelled when the terminal goes; the caller disposes it.</summary>
    internal static CancellationTokenSource Register() => CancellationTokenSource.CreateLinkedTokenSource(Volatile.Read(ref _lost).Token);

    /// <summary>Cancels every source handed out so far; later ones start uncancelled.</summary>
    internal static void CancelAll()
    {
        var lost = Interlocked.Exchange(ref _lost, new CancellationTokenSource());
        lost.Cancel();
        lost.Dispose();
    }
}
