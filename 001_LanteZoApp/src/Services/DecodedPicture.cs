/*
 * Holds a decoded image's bitmap, size, format name, frame count and completeness flag.
 */
using Avalonia.Media.Imaging;

namespace LanteZo.App.Services;

public sealed record DecodedPicture(WriteableBitmap Bitmap, int Width, int Height, string Format, int Frames, bool Incomplete);
