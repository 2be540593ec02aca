using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using LanteZo.Platform.Windows.Shell;
using SkiaSharp;

namespace LanteZo.App.Services;

/// <summary>
/// Converts <see cref="ShellImage"/> BGRA pixel buffers to Avalonia images.
/// Alpha is preserved; <c>AlphaFormat.Premul</c> tells the compositor the pixels
/// are premultiplied.
/// </summary>
public static class ShellBitmaps
{
    /// <summary>
    /// Scales below 1, including zero or negative values, are raised to 1 before the pixel buffer
    /// is wrapped.
    /// </summary>
    public static IImage ToImage(ShellImage image, double scale = 1)
        => ScaledBitmap.FromBgra(
            image.Width,
            image.Height,
            image.Bgra,
            AlphaFormat.Premul,
            Math.Max(1, scale));
}
