namespace LanteZo.Core.Threading;

/// <summary>The owner (UI) thread of a front end: posts work to it and tells whether the caller is on it.</summary>
public interface IUiDispatcher
{
    /// <summary>True on the owner's thread.</summary>
    bool CheckAccess();

    /// <summary>Queues <paramref name="action"/> to run on the owner's thread.</summary>
    void Post(Action action);
}
