using Avalonia.Threading;
using LanteZo.Core.Threading;

namespace LanteZo.App.Services;

/// <summary>The Avalonia UI thread as the owner thread the shared models post their changes to.</summary>
internal sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
