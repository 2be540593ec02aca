/*
 * Sanitizes requested content font sizes and publishes a set of density-dependent layout resources
 * into the running Avalonia application. ContentSize and Comfortable are pure checks, while
 * ApplyDensity keeps one owned ResourceDictionary merged into the application resources, plus a
 * cached density flag, so repeated calls with the same density write nothing. If that dictionary
 * is no longer merged, a new one is added and every key is written again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace LanteZo.App.Services;

/// <summary>
/// Content font size bounds and density resources in device-independent pixels.
/// These bounds only protect the interface from invalid
/// persisted or injected values; they are not OS scale, rendering, or accessibility claims.
/// </summary>
static class ReadabilityPolicy
{
    public const double DefaultContentSize = 13;
    public const double MinimumContentSize = 9;
    public const double MaximumContentSize = 32;

    private static ResourceDictionary? s_resources;
    private static bool? s_comfortable;

    /// <summary>
    /// Non-finite input such as NaN or infinity falls back to 13; finite input is clamped, so 40
    /// becomes 32 and 4 becomes 9.
    /// </summary>
    public static double ContentSize(double requested) =>
        double.IsFinite(requested) ? Math.Clamp(requested, MinimumContentSize, MaximumContentSize)
            : DefaultContentSize;

    /// <summary>
    /// Exact ordinal match, so null, "comfortable" or any other text selects the compact values.
    /// </summary>
    public static bool Comfortable(string? density) =>
        string.Equals(density, nameof(DisplayDensity.Comfortable), StringComparison.Ordinal);

    public static void ApplyDensity(string? density)
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        var comfortable = Comfortable(density);
        // The dictionary is recreated when it was removed from the merged list, and the cache is
        // cleared so the null-versus-bool check below forces a full rewrite.
        if (s_resources is null || !app.Resources.MergedDictionaries.Contains(s_resources))
        {
            s_resources = new ResourceDictionary();
            app.Resources.MergedDictionaries.Add(s_resources);
            s_comfortable = null;
        }
        if (s_comfortable == comfortable) return;
        s_resources["FcUiFontSize"] = comfortable ? 15d : 14d;
        s_resources["FcSmallFontSize"] = comfortable ? DefaultContentSize : 11.5;
        s_resources["FcTabPadding"] = comfortable ? new Thickness(12, 5) : new Thickness(10, 3);
        // Reuses the 32 font ceiling as a pixel height, so changing MaximumContentSize also
        // changes these heights.
        s_resources["FcTabHeight"] = comfortable ? MaximumContentSize : 24d;
        s_resources["FcDialogTabFontSize"] = comfortable ? 16d : 14d;
        s_resources["FcDialogTabHeight"] = comfortable ? 40d : 34d;
        s_resources["FcDialogTabPadding"] = comfortable ? new Thickness(12, 4) : new Thickness(10, 2);
        s_resources["FcRoleFontSize"] = comfortable ? 12.5d : 10.5;
        s_resources["FcRoleHeight"] = comfortable ? 28d : 20d;
        // Comfortable centers F1-F12 in a 30 DIP button.
        s_resources["FcFKeyHeight"] = comfortable ? 30d : 22d;
        s_resources["FcDriveFontSize"] = comfortable ? DefaultContentSize : 11d;
        s_resources["FcDrivePadding"] = comfortable ? new Thickness(6, 3) : new Thickness(3, 1);
        s_resources["FcDriveHeight"] = comfortable ? 28d : 0d;
        s_resources["FcToolbarPadding"] = comfortable ? new Thickness(7, 5) : new Thickness(4);
        s_resources["FcToolbarHeight"] = comfortable ? MaximumContentSize : 0d;
        s_resources["FcInputHeight"] = comfortable ? MaximumContentSize : 24d;
        s_resources["FcStatusPadding"] = comfortable ? new Thickness(8, 5) : new Thickness(6, 2);
        s_resources["FcChoicePadding"] = comfortable ? new Thickness(10, 7) : new Thickness(8, 4);
        // Cached only after every key is written.
        s_comfortable = comfortable;
    }
}
