using Avalonia.Headless.XUnit;
using LanteZo.App.Services;
using SkiaSharp;
using Xunit;

namespace LanteZo.Tests.App;

/// <summary>
/// The picture viewer's decoder: the picture helper runs through this system's sandbox, decodes
/// the bytes it is sent and its answer becomes the viewer's bitmap.
/// </summary>
public sealed class PictureDecoderTests
{
    [AvaloniaFact]
    public async Task PngIsDecodedByTheSandboxedHelper()
    {
        using var source = new SKBitmap(new SKImageInfo(5, 3, SKColorType.Bgra8888, SKAlphaType.Premul));
        source.Erase(new SKColor(0x10, 0x80, 0xF0));
        using var png = source.Encode(SKEncodedImageFormat.Png, 100);

        var picture = await PictureDecoder.DecodeAsync(png.ToArray(), CancellationToken.None);
        using var bitmap = picture.Bitmap;
        Assert.Equal((5, 3, "Png", 1, false), (picture.Width, picture.Height, picture.Format, picture.Frames, picture.Incomplete));
        // The headless platform keeps no pixels, so only the bitmap's size is checked here.
        Assert.Equal(new Avalonia.PixelSize(5, 3), bitmap.PixelSize);
    }

    [AvaloniaFact]
    public async Task BytesThatAreNoPictureGetTheHelpersReason()
    {
        var error = await Assert.ThrowsAsync<IOException>(
            () => PictureDecoder.DecodeAsync("no picture here"u8.ToArray(), CancellationToken.None));
        Assert.Contains("not a picture", error.Message);
    }
}
