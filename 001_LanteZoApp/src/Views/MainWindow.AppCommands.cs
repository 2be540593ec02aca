using LanteZo.App.Services;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

// The application's own commands: quitting, help and about, the command palette and the
// shortcuts, themes, workspaces, notifications, viewer windows and diagnostics.
public sealed partial class MainWindow
{
    private void RegisterAppCommands()
    {
        var vm = Model;
        vm.Register("app.exit", () => { Close(); return Task.CompletedTask; });

        // The toolbar follows what can run now (Back after a navigation, say) while the window is in use.
        var refresh = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        refresh.Tick += (_, _) => { if (IsActive) RefreshCommands(); };
        Opened += (_, _) => refresh.Start();
        Closed += (_, _) => refresh.Stop();
    }
}
