/*
 * Wraps a bitmap whose pixel count is larger than its layout size, so Avalonia lays it out at the
 * corrected size but still samples every pixel. FromBgra copies raw BGRA rows into a writeable
 * bitmap, and Wrap adds the wrapper only when the scale is not 1.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LanteZo.App.Services;

/// <summary>Pixels whose millimetre size is already corrected, preserving their crisp sample density.</summary>
internal sealed class ScaledBitmap : IImage, IDisposable
{
    private ScaledBitmap(Bitmap pixels, double pixelsPerUnit) { Pixels = pixels; PixelsPerUnit = pixelsPerUnit; }

    internal Bitmap Pixels { get; }
    internal double PixelsPerUnit { get; }
    /// <summary>
    /// The layout size is the pixel size divided by the scale, e.g. 200×100 pixels at 2.0 lay out
    /// as 100×50.
    /// </summary>
    public Size Size => new(Pixels.PixelSize.Width / PixelsPerUnit, Pixels.PixelSize.Height / PixelsPerUnit);
    public void Draw(DrawingContext context, Rect sourceRect, Rect destRect)
        => context.DrawImage(Pixels, new Rect(sourceRect.Position * PixelsPerUnit, sourceRect.Size * PixelsPerUnit), destRect);
    public void Dispose() => Pixels.Dispose();

    internal static IImage FromBgra(int width, int height, byte[] bgra, AlphaFormat alpha, double pixelsPerUnit)
    {
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, alpha);
        using (var locked = bitmap.Lock())
            for (var y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(bgra, y * width * 4, locked.Address + y * locked.RowBytes, width * 4);
        return Wrap(bitmap, pixelsPerUnit);
    }

    internal static IImage Wrap(WriteableBitmap bitmap, double pixelsPerUnit)
        => Math.Abs(pixelsPerUnit - 1d) < 1e-9 ? bitmap : new ScaledBitmap(bitmap, pixelsPerUnit);
}
