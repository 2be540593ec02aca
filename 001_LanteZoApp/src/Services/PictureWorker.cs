using System.Buffers.Binary;
using System.IO;
using System.Text;
using SkiaSharp;

namespace LanteZo.App.Services;

/// <summary>
/// The picture helper process: it decodes one picture away from the app and answers on its
/// standard output with one record, a kind byte, a 4-byte little-endian length and the payload.
/// </summary>
internal static class PictureWorker
{
    /// <summary>The argument that starts this process as the picture helper.</summary>
    internal const string Argument = "--picture-worker";

    /// <summary>The exit code of a helper that could not decode; the parent shows its message.</summary>
    internal const int FailureExitCode = 2;

    internal const byte FailureRecord = 0;
    /// <summary>A decoded picture: width, height and frame count (4-byte little-endian each), an
    /// incomplete flag byte, the format name (a length byte and ASCII), then premultiplied BGRA rows.</summary>
    internal const byte PictureRecord = 1;
    internal const int MessageLimit = 4096;
    /// <summary>The most pixels decoded: 64 megapixels, 256 MiB of BGRA.</summary>
    internal const long PixelLimit = 1L << 26;

    /// <summary>
    /// Runs the helper: the parent writes the picture's bytes to standard input and closes it.
    /// The answer is written only after the parent lifetime is released, so a helper whose parent
    /// went away publishes nothing.
    /// </summary>
    internal static int Run()
    {
        using Stream output = Console.OpenStandardOutput();
        byte[] answer;
        try
        {
            using var lifetime = PictureWorkerLifetime.Start();
            var bytes = new MemoryStream();
            using (Stream input = Console.OpenStandardInput())
                input.CopyTo(bytes);
            answer = Decode(bytes.ToArray());
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or OutOfMemoryException)
        {
            return Fail(output, exception.Message);
        }
        output.Write(answer);
        output.Flush();
        return 0;
    }

    /// <summary>Decodes the first frame with Skia's codec into a picture record.</summary>
    private static unsafe byte[] Decode(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidDataException("The file is not a picture in a format LanteZo can decode.");
        int width = codec.Info.Width, height = codec.Info.Height;
        if (width <= 0 || height <= 0 || (long)width * height > PixelLimit)
            throw new InvalidDataException($"The picture is too large to decode ({width}×{height} pixels).");
        byte[] format = Encoding.ASCII.GetBytes(codec.EncodedFormat.ToString());
        int start = 5 + 13 + 1 + format.Length;
        var answer = new byte[start + width * height * 4];
        SKCodecResult result;
        fixed (byte* pixels = &answer[start])
            result = codec.GetPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), (nint)pixels);
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            throw new InvalidDataException($"The picture could not be decoded ({result}).");
        answer[0] = PictureRecord;
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(1), answer.Length - 5);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(5), width);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(9), height);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(13), Math.Max(1, codec.FrameCount));
        answer[17] = result == SKCodecResult.IncompleteInput ? (byte)1 : (byte)0;
        answer[18] = (byte)format.Length;
        format.CopyTo(answer, 19);
        return answer;
    }

    /// <summary>
    /// Reports a failure to the parent: a failure record whose payload is the message in UTF-8,
    /// cut to 4 KiB. The output is flushed, and the failure exit code is returned for Main.
    /// </summary>
    internal static int Fail(Stream output, string message)
    {
        byte[] text = Encoding.UTF8.GetBytes(message);
        int length = Math.Min(text.Length, MessageLimit);
        Span<byte> header = stackalloc byte[5];
        header[0] = FailureRecord;
        BinaryPrimitives.WriteInt32LittleEndian(header[1..], length);
        try
        {
            output.Write(header);
            output.Write(text, 0, length);
            output.Flush();
        }
        catch (IOException)
        {
            // The parent has gone; the exit code still tells any waiter that decoding failed.
        }
        return FailureExitCode;
    }
}
