namespace LanteZo.App.ViewModels;

/// <summary>The answer of a message dialog: its confirming button, or anything else.</summary>
public enum MessageBoxResult
{
    Cancel,
    Ok,
}
