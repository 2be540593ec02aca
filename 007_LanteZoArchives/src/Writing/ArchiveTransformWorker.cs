/*
 * Runs one archive rewrite inside an isolated worker, talking to its host over a pair of streams.
 * It sends Hello, reads the transform request, and receives a password first for RAR5 or 7z
 * profiles. Source, stage and input streams are all proxied over one shared request/reply
 * connection on those same streams. The profile format picks a rewrite engine, which writes the
 * rebuilt archive into the stage. The worker then reports a control receipt and a Result frame
 * carrying the manifest digest. A rejected write is reported as a Failure frame carrying the
 * reason code.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

public static class ArchiveTransformWorker
{
    /// <summary>
    /// Returns 0 after sending either a Result or a Failure frame, and 1 only when the Failure
    /// frame itself cannot be written. Exceptions other than ArchiveWriteException, including
    /// cancellation, propagate to the caller.
    /// </summary>
    public static int RunAfterIsolation(
        System.IO.Stream input,
        System.IO.Stream output,
        Guid nonce,
        CancellationToken ct = default,
        ushort protocolVersion = 1)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        // Each direction gets its own protocol instance built from the same nonce, constant and
        // version, so the read and write sides keep separate framing state.
        var receive = new ArchiveWorkerProtocol(nonce, 687_328_985_088, protocolVersion);
        var send = new ArchiveWorkerProtocol(nonce, 687_328_985_088, protocolVersion);
        var inbox = new ArchiveWorkerRecords(receive, input);
        // The outbox carries control records on the output stream; it is used only for the receipt
        // after the rebuild.
        var outbox = new ArchiveWorkerRecords(send, output, control: true);
        try
        {
            // Hello is written before anything is read, so the host sees the protocol version
            // before it sends the request.
            send.Write(output, ArchiveWorkerMessage.Hello, ArchiveTransformWire.HelloFor(protocolVersion));
            var request = ArchiveTransformWire.ReadRequest(inbox, ct);
            // Passwords are read from the raw input before the proxy connection starts using that
            // stream. The request digest is passed in so a password is tied to this exact request.
            // A 7z or non-RAR5 profile leaves this null, and `using` disposes it when the method
            // exits.
            using var password = request.Profile.Format is ArchiveWriteFormat.Rar5
                ? Rar5WorkerPasswords.Receive(
                    receive, input, request.Profile, ArchiveWorkerRole.TransformWorker,
                    ArchiveTransformWire.RequestDigest(request, ct), request.Source is not null, true, ct)
                : null;
            using var sevenPassword = request.Profile.Format is ArchiveWriteFormat.SevenZip
                ? SevenZipWorkerPassword.Receive(receive, input, request.Profile, ArchiveWorkerRole.TransformWorker,
                    ArchiveTransformWire.RequestDigest(request, ct), ct)
                : null;

            // Each proxy call is strictly synchronous: one frame is written, then exactly one
            // reply frame is read back. Cancellation is checked before every exchange, so a
            // cancelled token stops the next read or write.
            var connection = new ArchiveProxyConnection(frame =>
            {
                ct.ThrowIfCancellationRequested();
                send.Write(output, frame.Kind, frame.Payload);
                return receive.Read(input);
            });
            // The source proxy uses id 0 and is read-only, with its length and bound both set to
            // the declared source length. It is null when the request has no source archive.
            using var source = request.Source is null ? null : new ArchiveProxyStream(
                connection, 0, request.Source.SourceLength, request.Source.SourceLength, false);
            // The stage proxy uses id -1 and is the only writable stream. It starts empty and may
            // grow up to OutputLengthBound, and its final Length is what the receipt reports.
            using var stage = new ArchiveProxyStream(connection, -1, 0, request.OutputLengthBound, true);
            // Input ids are the keys of request.Inputs. Any id not in that dictionary throws
            // KeyNotFoundException instead of opening a stream.
            System.IO.Stream OpenInput(int id) => new ArchiveProxyStream(
                connection, id, request.Inputs[id].Length, request.Inputs[id].Length, false);
            // Dispatch by format class.
            var manifest = request.Profile.Format == ArchiveWriteFormat.Rar5
                ? Rar5RewriteEngine.Rebuild(
                    source, request.Source?.SourceSha256, request.Profile, stage,
                    request.Edits, request.Additions, [.. request.Inputs.Values], OpenInput,
                    ct, password!.Read, password.Write).Manifest
                : request.Profile.Format is ArchiveWriteFormat.SevenZip
                    ? sevenPassword is null
                        ? RewritePassword(ReadOnlySpan<char>.Empty)
                        : sevenPassword.UseOnce(RewritePassword)
                    : ArchiveStandalone.IsStandalone(request.Profile.Format)
                        ? StandaloneRewriteEngine.Rebuild(
                            source, request.Source?.SourceSha256, request.Profile, stage,
                            request.Edits, request.Additions, [.. request.Inputs.Values], OpenInput, ct)
                        : request.Profile.Format == ArchiveWriteFormat.Zip
                            ? ZipRewriteEngine.Rebuild(
                                source, request.Source?.SourceSha256, request.Profile, stage,
                                request.Edits, request.Additions, [.. request.Inputs.Values], OpenInput, ct)
                            : request.Profile.Format == ArchiveWriteFormat.Cab
                                ? CabRewriteEngine.Rebuild(
                                    source, request.Source?.SourceSha256, request.Profile, stage,
                                    request.Edits, request.Additions, [.. request.Inputs.Values], OpenInput, ct,
                                    request.RetainedHeapBytes)
                                : request.Profile.Format is ArchiveWriteFormat.TarUncompressed or
                                    ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2 or
                                    ArchiveWriteFormat.TarZstandard
                                    ? RewriteTar(source, stage, OpenInput)
                    : throw new ArchiveWriteException(
                        ArchiveWriteReason.Unsupported, "This transform profile has not been implemented.");
            // The receipt gives the host the staged byte count and three manifest digests, so it
            // can check the stage against what the worker claims.
            outbox.Write(ArchiveControlRecord.Receipt,
                ArchiveTransformWire.Receipt(new ArchiveTransformReceipt(
                    stage.Length, manifest.Digest, manifest.ContentDigest, manifest.MetadataDigest)));
            // The manifest digest is a hex string; here it is decoded to raw bytes for the Result
            // frame.
            send.Write(output, ArchiveWorkerMessage.Result, Convert.FromHexString(manifest.Digest));
            return 0;

            // 7z rebuild shared by both password cases; when no 7z password was received, an empty
            // span is passed in.
            ArchiveWriteManifest RewritePassword(ReadOnlySpan<char> password) => SevenZipRewriteEngine.Rebuild(
                source, request.Source?.SourceSha256, request.Profile, stage,
                request.Edits, request.Additions, [.. request.Inputs.Values], OpenInput, ct, password).Manifest;

            // Maps the request's edits, additions and inputs onto tar-specific types, then runs
            // the engine for the chosen compression.
            ArchiveWriteManifest RewriteTar(System.IO.Stream source, System.IO.Stream stage, Func<int, System.IO.Stream> OpenInput)
            {
                var edits = request.Edits.Select(e => new TarWriteEdit(e.Kind, e.Key, e.NewName, e.InputId)).ToArray();
                var additions = request.Additions.Select(
                    a => new TarWriteAddition(a.Name, a.Type, a.InputId, a.DirectoryMetadata)).ToArray();
                var inputs = request.Inputs.ToDictionary(
                    p => p.Key,
                    p => new TarInputDescriptor(
                        p.Key, p.Value.Length, p.Value.Sha256, p.Value.ModifiedTimestamp, p.Value.Mode));
                TarRewriteManifest rewritten;
                // These defaults go into the manifest unchanged unless the gzip branch replaces
                // operatingSystem and extraFlags, or the bzip2 branch replaces blockSize.
                byte operatingSystem = 0xFF;
                byte blockSize = 9;
                byte? extraFlags = null;
                if (request.Profile.Format == ArchiveWriteFormat.TarUncompressed)
                {
                    rewritten = TarRewriteEngine.Rebuild(
                        source, request.Source?.SourceSha256, stage,
                        edits, additions, inputs, OpenInput, ct);
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarGzip)
                {
                    var gzipTar = GzipTarRewriteEngine.Rebuild(
                        source, request.Source?.SourceSha256, request.Profile, stage,
                        edits, additions, inputs, OpenInput, ct);
                    rewritten = gzipTar.Tar;
                    operatingSystem = gzipTar.OperatingSystem;
                    extraFlags = gzipTar.ExtraFlags;
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarBzip2)
                {
                    var bzip2Tar = Bzip2TarRewriteEngine.Rebuild(
                        source, request.Source?.SourceSha256, request.Profile, stage,
                        edits, additions, inputs, OpenInput, ct);
                    rewritten = bzip2Tar.Tar;
                    blockSize = bzip2Tar.BlockSize;
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarZstandard)
                {
                    rewritten = ZstdTarRewriteEngine.Rebuild(
                        source, request.Source?.SourceSha256, request.Profile, stage,
                        edits, additions, inputs, OpenInput, ct);
                }
                else
                {
                    throw new ArchiveWriteException(
                        ArchiveWriteReason.Unsupported, "This transform profile has not been implemented.");
                }
                // All four tar variants end in the same manifest builder, fed with the compression
                // details taken from the branch above.
                return ArchiveAssessmentWorker.Manifest(
                    request.Profile, rewritten.Format, rewritten.Members, ct,
                    operatingSystem, extraFlags, blockSize);
            }
        }
        catch (ArchiveWriteException exception)
        {
            // The reason is sent as its enum value in 4 little-endian bytes, for example
            // Unsupported becomes its int value written low byte first.
            var reason = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(reason, (int)exception.Reason);
            try
            {
                send.Write(output, ArchiveWorkerMessage.Failure, reason);
            }
            catch (IOException)
            {
                // If even the Failure frame cannot be written, the host is unreachable, and exit
                // code 1 signals that.
                return 1;
            }
            // A reported failure still counts as a clean protocol exit, because the host learns
            // the reason from the frame.
            return 0;
        }
    }
}
