/*
 * Packs a source into a 7z folder by running the BCJ2 split four times, once per output role. Each
 * pass reopens the source, keeps only its role's stream, and sends the other three to Discard.
 * Roles 0 to 2 pass through the configured codec, and role 3 is written unchanged. Each output may
 * go through an encryption cipher. Every pass must match the given SHA-256, and the first pass's
 * CRC and stream list. The coders, bindings, unpacked sizes and packed-stream records then
 * describe one folder that ends in a four-input coder.
 */
using LanteZo.Core.Archives;
using System.Collections.Generic;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipCodecOptions(
    SevenZipCodec Codec,
    int Level = 0,
    int DictionaryBytes = 8 * 1024 * 1024,
    int ModelOrder = 0,
    int ModelMemoryBytes = 0,
    SevenZipFilter Filter = SevenZipFilter.None,
    int DeltaDistance = 1);

internal sealed record SevenZipCoder(byte[] MethodId, byte[] Properties, int Inputs = 1, int Outputs = 1);
internal sealed record SevenZipBinding(int Input, int Output);

internal static class SevenZipBcj2Packing
{
    internal static SevenZipEncodedContent Encode(Func<Stream> openSource, long length, string sourceSha256, Stream output,
        SevenZipCodecOptions options, CancellationToken ct, SevenZipEncryptionSession? encryption)
    {
        ArgumentNullException.ThrowIfNull(openSource); ArgumentNullException.ThrowIfNull(output);
        SevenZipCodecEncoder.Validate(options, true); ArchiveWritePolicy.ValidateDigest(sourceSha256);
        // The length cap is 8 GiB, 8,589,934,592 bytes.
        if (options.Filter != SevenZipFilter.Bcj2 || !output.CanWrite || length <= 0 || length > 8L * 1024 * 1024 * 1024)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidOption, "The BCJ2 folder packing request is invalid.");
        var coders = new List<SevenZipCoder>(); var bindings = new List<SevenZipBinding>(); var sizes = new List<long>();
        // pre holds, per role, the index of the coder feeding that input of the four-input coder;
        // -1 means that input reads its packed stream directly.
        var packed = new List<SevenZipPackedStream>(); var pre = new int[4]; Array.Fill(pre, -1);
        SevenZipBcj2Content? first = null;
        for (int role = 0; role < 4; role++)
        {
            ct.ThrowIfCancellationRequested();
            // openSource is called once per role and must give a new stream that starts again from
            // the beginning each time.
            Stream opened = openSource() ?? throw new ArchiveWriteException(ArchiveWriteReason.InvalidOption, "A BCJ2 source grant did not open.");
            if (ReferenceEquals(opened, output)) throw new ArchiveWriteException(ArchiveWriteReason.InvalidOption, "BCJ2 output cannot also be a source grant.");
            using Stream source = opened;
            var sink = new SevenZipCodecEncoder.PackedSink(output, ct);
            var encrypted = encryption?.CreateCipher(sink, false, 85_899_345_920L, ct);
            ArchiveAesCbcWriteStream? cipher = encrypted?.Stream;
            try
            {
                // With encryption, final counts the plaintext going into the cipher and sink
                // counts the ciphertext it writes.
                SevenZipCodecEncoder.PackedSink final = cipher is null ? sink : new(cipher, ct);
                Stream codec = final; SevenZipCoder? coder = null;
                if (role != 3) (codec, coder) = SevenZipCodecEncoder.CreateCodec(final, options, ct);
                SevenZipBcj2Content content;
                using (codec)
                {
                    var discards = new Stream[] { new Discard(), new Discard(), new Discard(), new Discard() }; discards[role] = codec;
                    try { content = SevenZipBcj2Encoder.Encode(source, length, discards, ct); }
                    catch { if (codec is StrictZstdWriteStream owned) owned.Abort(); throw; }
                }
                if (content.Sha256 != sourceSha256 || first is not null && (content.Crc32 != first.Crc32 || !content.Streams.SequenceEqual(first.Streams)))
                    throw new ArchiveWriteException(ArchiveWriteReason.FileChanged, "The captured BCJ2 source changed between packing passes.");
                first ??= content;
                // Finishing goes from the innermost writer outward, so each byte count below is
                // complete.
                final.Finish(); if (cipher is not null) { cipher.Finish(); sink.Finish();
                    if (cipher.PlaintextBytes != final.Bytes || cipher.CiphertextBytes != sink.Bytes) throw new ArchiveWriteException(ArchiveWriteReason.EntryChanged, "The BCJ2 cipher changed its declared extent."); }
                // The cipher coder's unpacked size is the plaintext count written into it.
                int link = -1; if (encrypted is { } e) { link = coders.Count; coders.Add(new(new byte[] { 0x06, 0xF1, 0x07, 0x01 }, e.Attributes)); sizes.Add(final.Bytes); }
                // The codec coder is bound to the cipher coder when one exists, and link then
                // points at the codec coder.
                if (coder is not null) { int method = coders.Count; coders.Add(coder); sizes.Add(content.Streams[role].Length); if (link >= 0) bindings.Add(new(method, link)); link = method; }
                pre[role] = link; packed.Add(new(sink.Bytes, sink.Crc32));
            }
            finally { cipher?.Dispose(); }
        }
        // Each earlier coder has one input, so the four inputs of this coder are numbered trunk to
        // trunk+3.
        ct.ThrowIfCancellationRequested(); int trunk = coders.Count; coders.Add(new(new byte[] { 0x03, 0x03, 0x01, 0x1B }, Array.Empty<byte>(), 4)); sizes.Add(length);
        // A role with no coder, such as role 3 without encryption, gets no binding and reads its
        // packed stream directly.
        for (int i = 0; i < 4; i++) if (pre[i] >= 0) bindings.Add(new(trunk + i, pre[i]));
        // first is set, because all four passes finished without throwing.
        return new(options.Codec, coders.AsReadOnly(), bindings.AsReadOnly(), sizes.AsReadOnly(), packed.AsReadOnly(), length, first!.Crc32, first.Sha256);
    }

    /// <summary>
    /// Takes writes and drops them, so the BCJ2 split can run with only one role's output kept.
    /// </summary>
    private sealed class Discard : Stream
    {
        public override bool CanRead => false; public override bool CanWrite => true; public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { }
        public override void Write(ReadOnlySpan<byte> bytes) { }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long length) => throw new NotSupportedException();
    }
}
