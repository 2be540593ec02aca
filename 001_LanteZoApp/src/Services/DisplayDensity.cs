namespace LanteZo.App.Services;

/// <summary>How tightly lists and tabs are spaced; the names are the values the settings hold.</summary>
public enum DisplayDensity
{
    Compact,
    Comfortable,
}
