using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LanteZo.App.Services;

/// <summary>
/// Decodes a picture in the sandboxed picture helper (<see cref="PictureWorker"/>): it starts the
/// helper through this system's sandbox, sends it the picture's bytes and reads its one answer
/// record into a <see cref="DecodedPicture"/>. Without a sandbox, nothing is decoded.
/// </summary>
internal static class PictureDecoder
{
    /// <summary>The largest picture file sent to the helper: 256 MiB.</summary>
    internal const long InputLimit = 256L << 20;

    internal static async Task<DecodedPicture> DecodeAsync(byte[] bytes, CancellationToken ct)
    {
        // The helper's parent lifetime pipe: the helper ends as soon as this writer closes
        // before it answered.
        using var parent = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        var startInfo = StartInfo();
        startInfo.Environment[PictureWorkerLifetime.EnvironmentName] = parent.GetClientHandleAsString();
        using var process = Process.Start(startInfo) ?? throw new IOException("The picture decoder could not be started.");
        parent.DisposeLocalCopyOfClientHandle();
        try
        {
            _ = process.StandardError.ReadToEndAsync(ct);
            var answer = ReadAnswerAsync(process.StandardOutput.BaseStream, ct);
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(bytes, ct);
                process.StandardInput.Close();
            }
            // The helper may answer (a refusal) and end before it reads the whole picture.
            catch (IOException) { }
            var picture = await answer;
            await process.WaitForExitAsync(ct);
            return picture;
        }
        finally
        {
            if (!process.HasExited)
                try { process.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>The helper's launch through the Linux or macOS sandbox; other systems are refused.</summary>
    private static ProcessStartInfo StartInfo()
    {
        string executable = Environment.ProcessPath ?? throw new IOException("The picture decoder has no program to start.");
        // Under the dotnet host the app's assembly comes first.
        var arguments = new List<string>();
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet")
            arguments.Add(typeof(PictureWorker).Assembly.Location);
        arguments.Add(PictureWorker.Argument);
        if (OperatingSystem.IsLinux())
            return LinuxPictureSandbox.StartInfo(executable, arguments, executable, arguments);
        if (OperatingSystem.IsMacOS())
            return MacPictureSandbox.StartInfo(executable, arguments);
        throw new PlatformNotSupportedException("This system has no picture decoder sandbox; LanteZo will not decode the picture outside it.");
    }

    private static async Task<DecodedPicture> ReadAnswerAsync(Stream output, CancellationToken ct)
    {
        var header = new byte[5];
        try { await output.ReadExactlyAsync(header, ct); }
        catch (EndOfStreamException) { throw new IOException("The picture decoder ended without an answer."); }
        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        if (header[0] == PictureWorker.FailureRecord && length is >= 0 and <= PictureWorker.MessageLimit)
        {
            var message = new byte[length];
            await output.ReadExactlyAsync(message, ct);
            throw new IOException(Encoding.UTF8.GetString(message));
        }
        if (header[0] != PictureWorker.PictureRecord || length < 14)
            throw new IOException("The picture decoder gave an answer LanteZo does not know.");
        var payload = new byte[length];
        await output.ReadExactlyAsync(payload, ct);
        int width = BinaryPrimitives.ReadInt32LittleEndian(payload);
        int height = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
        int frames = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        int start = 14 + payload[13];
        if (width <= 0 || height <= 0 || (long)width * height > PictureWorker.PixelLimit || length != start + width * height * 4)
            throw new IOException("The picture decoder gave an answer LanteZo does not know.");
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var locked = bitmap.Lock())
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(payload, start + y * width * 4, locked.Address + y * locked.RowBytes, width * 4);
        return new DecodedPicture(bitmap, width, height, Encoding.ASCII.GetString(payload, 14, payload[13]), frames, payload[12] != 0);
    }
}
