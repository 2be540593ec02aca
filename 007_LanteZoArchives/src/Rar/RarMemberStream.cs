/*
 * Open builds the stream and runs Prepare, which brings decoding up to the requested member and
 * disposes the stream if that fails. Start resets the per-member state (packed source, decryption,
 * CRC, counters) and reuses or replaces the decoder and window. ReadMember pulls bytes from stored
 * data, the RAR 1.5 decoder or the shared window, and feeds each one into the CRC. Finish checks
 * the CRC once at the end. The public Read only forwards to ReadMember, so the stream is
 * forward-only.
 */
using LanteZo.Archives.Rar15;
using LanteZo.Archives.Writing;

namespace LanteZo.Archives.Rar;

/// <summary>
/// Reads one listed member's unpacked content. The member's codec version picks the decoder:
/// stored data is copied, versions below 20 go to the RAR 1.5 decoder, 29 to the RAR 3 decoder,
/// 50 and 70 to the RAR 5 decoder. A solid member is reached by decoding the members of its run
/// before it; their output is dropped. The member's CRC-32 is checked when its end is read.
/// </summary>
internal sealed class RarMemberStream : Stream
{
    private readonly RarArchive _archive;
    private readonly IReadOnlyList<Stream> _volumes;
    private readonly Rar5ReadPasswordSession? _password;
    private readonly CancellationToken _ct;
    private readonly RarBitReader _bits = new();
    private readonly RarMember _member;
    /// <summary>
    /// While earlier solid members are being skipped, _current is the member being decoded, not the
    /// requested _member.
    /// </summary>
    private RarMember _current = null!;
    /// <summary>
    /// The decoders and the window outlive one member, so a solid member can refer back to earlier
    /// output.
    /// </summary>
    private RarDecoder? _decoder;
    private Rar15Decoder? _oldDecoder;
    private RarWindow? _window;
    private Stream? _packed;
    private Rar5MemberDecryption? _decryption;
    private ArchiveCrc32 _crc;
    /// <summary>
    /// _memberStart is the window's write count when the current member began, and _produced counts
    /// the bytes handed out for it.
    /// </summary>
    private long _memberStart, _produced;
    private bool _decoderFinished, _checked, _disposed;

    private RarMemberStream(RarArchive archive, IReadOnlyList<Stream> volumes, int index,
        Rar5ReadPasswordSession? password, CancellationToken ct)
    {
        _archive = archive;
        _volumes = volumes;
        _password = password;
        _ct = ct;
        _member = archive.Members[index];
    }

    /// <summary>Opens member <paramref name="index"/> of <paramref name="archive"/>, whose volumes
    /// are given in order. An encrypted member needs the password session.</summary>
    internal static RarMemberStream Open(RarArchive archive, IReadOnlyList<Stream> volumes, int index,
        Rar5ReadPasswordSession? password, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(volumes);
        // The uint cast rejects negative indexes as well.
        if ((uint)index >= (uint)archive.Members.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var result = new RarMemberStream(archive, volumes, index, password, ct);
        try
        {
            result.Prepare(index);
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    private void Prepare(int index)
    {
        var member = _member;
        if (member.Kind != MemberKind.File) throw new IOException("Only a file member has content to read.");
        if (!member.Complete) throw RarData.Corrupt("a member whose volumes are missing");
        if (member.Encrypted && !_archive.IsRar5) throw RarData.Unsupported("RAR 4 encryption");
        if (member.EncryptionError is { } problem) throw new InvalidDataException(problem);
        // A stored member needs no earlier members, even inside a solid run.
        if (member.Method == 0)
        {
            Start(member, false);
            return;
        }

        // The run starts at the last member before this one that does not continue its
        // predecessor; every compressed file member from there up to this one is decoded in order.
        int first = index;
        while (first > 0 && _archive.Members[first].SolidContinuation) first--;
        // At its end ReadMember runs Finish, so each skipped member's CRC is checked too, and a
        // mismatch there makes Open fail.
        Span<byte> scratch = stackalloc byte[8192];
        for (int i = first; i < index; i++)
        {
            var earlier = _archive.Members[i];
            // Folders and stored members add nothing to the decoder's history, so they are passed
            // over.
            if (earlier.Kind != MemberKind.File || earlier.Method == 0) continue;
            // The first decoded member of the run starts fresh, and each later one continues the
            // existing decoder state.
            Start(earlier, _decoder is not null || _oldDecoder is not null);
            while (ReadMember(scratch) > 0) _ct.ThrowIfCancellationRequested();
        }
        // The target is solid only if it continues a run and an earlier member created a decoder.
        // The first member of a run, or one preceded only by stored members, starts fresh.
        Start(member, member.SolidContinuation && (_decoder is not null || _oldDecoder is not null));
    }

    /// <summary>Points the decoder at one member's packed data.</summary>
    private void Start(RarMember member, bool solid)
    {
        _ct.ThrowIfCancellationRequested();
        // The previous member's decryption is dropped before the new packed stream is built.
        _decryption?.Dispose();
        _decryption = null;
        _packed = new RarPackedStream(_volumes, member.Segments);
        if (member.Encrypted)
        {
            if (_password is null) throw new InvalidDataException("This RAR member needs its password.");
            var parameters = member.Encryption ?? throw RarData.Corrupt("encrypted member without parameters");
            // Decryption wraps the packed stream, so decoders and the stored-data copy read
            // plaintext.
            _decryption = new Rar5MemberDecryption(_packed, member.PackedSize, parameters, _password, _ => { });
            _packed = _decryption;
        }
        _crc = new ArchiveCrc32();
        _produced = 0;
        _checked = false;
        _decoderFinished = false;
        _current = member;
        // A stored member needs only the packed stream and the reset counters.
        if (member.Method == 0) return;

        int version = member.Version;
        if (version is > 0 and < 20)
        {
            // The RAR 1.5 decoder is created once and keeps its own history across members.
            _oldDecoder ??= new Rar15Decoder();
            _oldDecoder.StartMember(_packed, member.UnpackedSize, solid);
            return;
        }
        // A decoder of the right type is reused, and a version change creates a new one. After 50,
        // a 29 member replaces the Rar5Decoder, while 50 and 70 reuse any Rar5Decoder already
        // held.
        RarDecoder decoder = version switch
        {
            29 => _decoder as Rar3Decoder ?? new Rar3Decoder(),
            50 => _decoder as Rar5Decoder ?? new Rar5Decoder(false, false, _ct),
            70 => _decoder as Rar5Decoder ?? new Rar5Decoder(true, false, _ct),
            _ => throw RarData.Unsupported($"RAR compression version {version}")
        };
        // A new decoder or a non-solid start gets a fresh window of at least 64 KiB, so a 32 KiB
        // dictionary still gets 64 KiB. Solid is cleared when the decoder was replaced, because
        // the old history is gone.
        if (!ReferenceEquals(decoder, _decoder) || !solid)
        {
            _window?.Dispose();
            _window = new RarWindow(Math.Max(member.Dictionary, 64 * 1024), member.UnpackedSize);
            solid = solid && ReferenceEquals(decoder, _decoder);
        }
        _decoder = decoder;
        _bits.Reset(_packed);
        decoder.StartMember(_bits, solid, member.UnpackedSize);
        // Output for this member begins at the window's current write count, which after a solid
        // predecessor follows that member's output.
        _memberStart = _window!.Written;
    }

    /// <summary>Reads the current member's next bytes; 0 at its end, after the CRC check.</summary>
    private int ReadMember(Span<byte> destination)
    {
        var member = _current;
        long left = member.UnpackedSize - _produced;
        // Nothing is read at the end or into an empty destination, and only the end triggers
        // Finish.
        if (left <= 0 || destination.IsEmpty)
        {
            if (left <= 0) Finish(member);
            return 0;
        }
        // Reads never pass the member's size: with 10 bytes left and an 8192-byte buffer, at most
        // 10 bytes come back.
        if (destination.Length > left) destination = destination[..(int)left];
        int count;
        if (member.Method == 0)
        {
            count = _packed!.Read(destination);
            // A stored member that ends early is truncated data, not the end of the stream.
            if (count <= 0) throw RarData.Truncated();
        }
        else if (_oldDecoder is not null && member.Version is > 0 and < 20)
        {
            count = _oldDecoder.Read(destination);
            if (count <= 0) throw RarData.Truncated();
        }
        else
        {
            // The window is read between the member's start and end marks. When nothing is ready,
            // the decoder runs another step. Once the decoder has reported finishing, an empty
            // read means the packed data was short.
            long end = _memberStart + member.UnpackedSize;
            while (true)
            {
                _ct.ThrowIfCancellationRequested();
                count = _window!.ReadOutput(destination, end, _memberStart, _ct);
                if (count > 0) break;
                if (_decoderFinished) throw RarData.Truncated();
                _decoderFinished = _decoder!.Decode(_window);
            }
        }
        // Only bytes handed out feed the CRC, so a caller that stops early never triggers the
        // check.
        _crc.Append(destination[..count]);
        _produced += count;
        return count;
    }

    /// <summary>Checks the CRC-32 of a member read to its end, once.</summary>
    private void Finish(RarMember member)
    {
        // _checked makes repeated reads at the end check the CRC only once.
        if (_checked) return;
        _checked = true;
        // A member with no stored CRC is accepted as it is.
        if (member.Crc32 is not { } expected) return;
        uint actual = _crc.Value;
        // For an encrypted member, the computed CRC is passed through the decryption's ProtectCrc
        // before it is compared.
        if (_decryption is not null) actual = _decryption.ProtectCrc(actual);
        if (actual != expected)
            throw RarData.ChecksumMismatch($"The CRC of \"{member.Name}\" does not match its content.");
    }

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ct.ThrowIfCancellationRequested();
        return ReadMember(buffer);
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override bool CanRead => !_disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _member.UnpackedSize;
    /// <summary>
    /// Position is the number of bytes returned so far for the requested member.
    /// </summary>
    public override long Position { get => _produced; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The _disposed guard makes a second Dispose do nothing beyond the base call.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _decryption?.Dispose();
            _window?.Dispose();
            _bits.Dispose();
        }
        base.Dispose(disposing);
    }
}
