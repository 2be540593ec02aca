namespace LanteZo.Core.Analysis;

/// <summary>
/// An owner of analysis scratch storage or handles. It is closed on its device's worker
/// (DeviceIoScheduler.ReleaseScratchAsync), never on the caller's thread.
/// </summary>
internal interface IAnalysisScratchOwned : IDisposable
{
}
