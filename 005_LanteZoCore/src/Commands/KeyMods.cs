namespace LanteZo.Core.Commands;

/// <summary>The modifier keys of a chord.</summary>
[Flags]
public enum KeyMods
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Control = Ctrl,
    Alt = 4,
    /// <summary>The Command key on macOS, the Windows key elsewhere.</summary>
    Meta = 8,
}
