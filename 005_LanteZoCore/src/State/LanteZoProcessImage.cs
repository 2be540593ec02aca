namespace LanteZo.Core.State;

/// <summary>Recognises a built-in LanteZo application host by the binding inside its image.</summary>
public static class LanteZoProcessImage
{
    /// <summary>How much of an image this census will read. A real headless launcher is no
    /// bigger than this; one that is bigger is refused rather than compared in full.</summary>
    public const int ReadLimit = 512 * 1024 * 1024;

    /// <summary>How much of the portable executable's own section table this census will map on a
    /// framework-dependent host. Larger section tables remain inconclusive on such hosts.</summary>
    public const int PeDataSectionLimit = 64 * 1024 * 1024;

    /// <summary>Whether the file is a built-in LanteZo host.</summary>
    /// <remarks>A headless launcher carries a binding that names the file's original name
    /// (<c>LanteZo.dll</c> or <c>lantezo-tui.dll</c>).
    /// Both names are DLL names, so they are matched as an ordinary byte pattern.
    /// <para>Returns null where the image is larger than the read limit, so nothing can be concluded.</para></remarks>
    public static bool? IsLanteZoAppHost(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ReadOnlySpan<byte> lanteZo = "LanteZo.dll\0"u8;
        ReadOnlySpan<byte> terminalClient = "lantezo-tui.dll\0"u8;

        // A real launcher is a few hundred kilobytes. Refuse an image larger than the
        // read limit rather than compare it.
        if (input.CanSeek && input.Length > ReadLimit) return null;
        // One byte more than the longest binding keeps a binding that spans two
        // reads from being missed.
        byte[] chunk = new byte[8192 + terminalClient.Length + 1];
        // Bytes kept from the previous read sit at the front of the buffer, and each new read is
        // placed after them.
        int carry = 0;
        long total = 0;
        while (total < ReadLimit)
        {
            // The cast holds because the loop runs only while total is below the read limit, which
            // fits in an int.
            int count = input.Read(chunk, carry, Math.Min(8192, ReadLimit - (int)total));
            if (count is 0) return false;
            total += count;
            var window = chunk.AsSpan(0, carry + count);
            // total equals count only on the first pass, because every earlier read returned at
            // least one byte. Later windows begin with carried bytes, not the file's start.
            if (ContainsAppHostBinding(window, lanteZo, firstRead: total == count)
                || ContainsAppHostBinding(window, terminalClient, firstRead: total == count)) return true;
            // Keeping 17 bytes (a 16-byte binding plus one) also keeps the byte before a binding
            // that spans two reads, so the separator check still sees it. The buffer is 8192 + 16
            // + 1 = 8209 bytes, so a full read plus this carry always fits.
            carry = Math.Min(terminalClient.Length + 1, window.Length);
            window[^carry..].CopyTo(chunk);
        }

        // More bytes than the read limit leave the answer open; otherwise the whole file held no binding.
        return input.ReadByte() >= 0 ? null : false;
    }

    // Reads a buffer at an offset, or returns false where the file ends before it.
    private static bool ReadAt(Stream input, long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > input.Length) return false;
        input.Seek(offset, SeekOrigin.Begin);
        input.ReadExactly(buffer);
        return true;
    }

    // A binding's name has to stand alone: it starts the file, or follows a NUL or a path
    // separator, so a longer name that merely ends in it does not count.
    private static bool ContainsAppHostBinding(ReadOnlySpan<byte> data, ReadOnlySpan<byte> binding, bool firstRead)
    {
        int offset = 0;
        while (true)
        {
            int found = data[offset..].IndexOf(binding);
            if (found < 0) return false;
            found += offset;
            // Only the beginning of the first read is the file's start; later data starts with
            // bytes carried over from the previous read.
            bool stands = found is 0 && firstRead
                || found > 0 && data[found - 1] is 0 or (byte)'/' or (byte)'\\';
            if (stands) return true;
            // A match without a NUL or separator before it is skipped, and the search resumes one
            // byte later so a later match is still found.
            offset = found + 1;
        }
    }
}
