namespace LanteZo.Core.Archives;

/// <summary>
/// One started, confined archive worker: its framed pipes, its exit and the resource use the host
/// checks while it talks to the worker.
/// </summary>
public interface IArchiveWorkerProcess : IAsyncDisposable
{
    Stream Input { get; }
    Stream Output { get; }
    bool HasExited { get; }
    uint ExitCode { get; }
    TimeSpan TotalProcessorTime { get; }
    /// <summary>True once the worker wrote more diagnostic output than the host accepts.</summary>
    bool ErrorLimitExceeded { get; }
    /// <summary>True once the worker's memory bound stopped or killed it.</summary>
    bool MemoryLimitExceeded { get; }
    void Kill();
    /// <summary>Asks the worker to stop through its cancellation channel, without killing it.</summary>
    void RequestCancellation();
}
