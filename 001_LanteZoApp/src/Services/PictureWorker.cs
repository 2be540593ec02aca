using System.Buffers.Binary;
using System.IO;
using System.Text;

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

    private const byte FailureRecord = 0;
    private const int MessageLimit = 4096;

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
