using Avalonia;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>
/// Remembers dialog sizes in the application settings and saves them when a size changes.
/// </summary>
internal sealed class DialogSizeStore(AppSettings settings, Action save)
{
    internal Size? Find(string key) =>
        DialogSizeMemory.Find(settings, key) is (var width, var height) ? new Size(width, height) : null;

    internal void Remember(string key, Size? size)
    {
        // A null size forgets the entry. Settings are saved only when Remember or Forget reports a
        // change, so an unchanged size writes nothing.
        var changed = size is { } value
            ? DialogSizeMemory.Remember(settings, key, value.Width, value.Height)
            : DialogSizeMemory.Forget(settings, key);
        if (changed) save();
    }
}
