/*
 * Frames one request and its reply for reading or changing a file's security descriptor over a
 * stream. RequestAsync runs on the asking side and Serve on the answering side, each built from
 * the same nonce and plan hash. The request frame is a fixed binding that both sides rebuild. The
 * reply header echoes it with byte 1 replaced by the outcome, followed by either two descriptor
 * observations or one fixed-size apply result. Each side validates what it sends or receives
 * against the sections or change it was built with, so both instances need matching arguments, and
 * any mismatch surfaces as InvalidDataException.
 */
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.Platform.Windows.Elevation;

internal sealed class FileSecurityPipeProtocol
{
    private const byte Request = 1;
    /// <summary>
    /// Observation prefix: status byte, 32-bit little-endian native error at offset 1, then 32-bit
    /// little-endian descriptor length at offset 5.
    /// </summary>
    private const int ObservationSize = 9;
    /// <summary>
    /// Apply payload: status byte, 32-bit little-endian native error at offset 1, and 32 revision
    /// bytes from offset 5, all zero when no revision is reported.
    /// </summary>
    private const int ApplySize = 37;
    /// <summary>
    /// Binding frame, also the template for the reply header and the exact byte count read back on
    /// both sides.
    /// </summary>
    private readonly byte[] _request;
    /// <summary>
    /// Inspection sections and change are mutually exclusive; which one is set decides which reply
    /// payload is accepted.
    /// </summary>
    private readonly PermissionSections _sections;
    private readonly ElevatedFileSecurityChange? _change;

    internal FileSecurityPipeProtocol(
        string nonce,
        string planHash,
        PermissionSections inspectionSections = PermissionSections.None,
        ElevatedFileSecurityChange? change = null)
    {
        // Rejects a request that asks to inspect and change at once, so a reply can only ever
        // carry one kind of payload.
        if (!NtfsMetadataProtocol.ValidNonce(nonce) || !NtfsMetadataProtocol.ValidNonce(planHash)
            || (inspectionSections != PermissionSections.None && change is not null))
            throw new ArgumentException("Invalid file security request binding.");
        var subject = Convert.FromHexString(nonce);
        var plan = Convert.FromHexString(planHash);
        // Frame layout: byte 2, the Request kind, then the decoded nonce and plan hash; two
        // 32-character hex strings, for example, give 2 + 16 + 16 = 34 bytes.
        var request = new List<byte>(2 + subject.Length + plan.Length) { 2, Request };
        request.AddRange(subject); request.AddRange(plan);
        _request = [.. request];
        _sections = inspectionSections; _change = change;
    }

    internal async Task<FileSecurityReply> RequestAsync(Stream pipe, CancellationToken cancellation)
    {
        try
        {
            await pipe.WriteAsync(_request, cancellation).ConfigureAwait(false);
            var header = new byte[_request.Length];
            // The reply header has the request's length; byte 0 and the binding from byte 2 must
            // match, while byte 1 carries the outcome.
            await pipe.ReadExactlyAsync(header, cancellation).ConfigureAwait(false);
            if (header[0] != _request[0]
                || !CryptographicOperations.FixedTimeEquals(header.AsSpan(2), _request.AsSpan(2)))
                throw InvalidReply();
            var outcome = (FileSecurityOutcome)header[1];
            // Refused and Failed carry no payload after the header.
            if (outcome is FileSecurityOutcome.Refused or FileSecurityOutcome.Failed)
                return new FileSecurityReply(outcome, null, null);
            // A change report is accepted only when this instance was built with a change;
            // otherwise it falls through and is rejected below.
            if (outcome == FileSecurityOutcome.ChangeReported && _change is not null)
                return new FileSecurityReply(outcome, null, await ReadApplyAsync(pipe, cancellation).ConfigureAwait(false));
            if (outcome != FileSecurityOutcome.Inspected || _sections == PermissionSections.None)
                throw InvalidReply();
            // Two observations follow, discretionary first and audit second; a half whose mask is
            // empty must still arrive as an empty NotRequested frame.
            var discretionary = await ReadObservationAsync(
                pipe, _sections & (PermissionSections.Owner | PermissionSections.Group | PermissionSections.Dacl
                                   | PermissionSections.DaclProtection),
                cancellation).ConfigureAwait(false);
            var audit = await ReadObservationAsync(
                pipe, _sections & PermissionSections.Sacl, cancellation).ConfigureAwait(false);
            return new FileSecurityReply(
                outcome, new FileSecurityInspection(discretionary, audit), null);
        }
        catch
        {
            // A failed exchange leaves the stream at an unknown position, so it is disposed rather
            // than reused.
            pipe.Dispose();
            throw;
        }
    }

    internal bool Serve(Stream pipe, Func<Func<bool>, CancellationToken, FileSecurityReply?> dispatch,
        CancellationToken cancellation)
    {
        var request = new byte[_request.Length];
        // Blocks on the read because Serve is synchronous; the whole frame, including the Request
        // kind byte, must equal this instance's binding.
        pipe.ReadExactlyAsync(request, cancellation).AsTask().GetAwaiter().GetResult();
        if (!CryptographicOperations.FixedTimeEquals(request, _request))
            throw new InvalidDataException("The file security frame does not match this request.");

        // stopReading ends the departure watch once serving is done; operation is cancelled when
        // that watch returns, meaning the peer left, or when the caller's token fires.
        using var stopReading = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The watch starts before dispatch so a peer that disconnects mid-operation cancels the
        // work, which dispatch sees through both the token and the liveness callback.
        var observing = ObserveAsync();
        try
        {
            if (operation.IsCancellationRequested) return false;
            var reply = dispatch(() => !operation.IsCancellationRequested, operation.Token);
            // Returns false without writing when dispatch produced nothing or the peer went away;
            // true only after the reply frame is written.
            if (reply is null || operation.IsCancellationRequested) return false;
            WriteReplyAsync(pipe, reply, operation.Token).GetAwaiter().GetResult();
            return true;
        }
        finally
        {
            // Cancelling and then waiting for the watch ensures the observer has finished calling
            // operation.Cancel before both token sources are disposed at scope end.
            stopReading.Cancel();
            observing.GetAwaiter().GetResult();
        }

        async Task ObserveAsync()
        {
            await ObserveDepartureAsync(pipe, stopReading.Token).ConfigureAwait(false);
            operation.Cancel();
        }
    }

    /// <summary>
    /// Returns when the peer writes a byte, closes the stream, or the stream errors or is disposed,
    /// each treated as departure; only cancellation from its own token is swallowed, so any other
    /// OperationCanceledException propagates.
    /// </summary>
    internal static async Task ObserveDepartureAsync(Stream pipe, CancellationToken cancellation)
    {
        try { await pipe.ReadAsync(new byte[1], cancellation).ConfigureAwait(false); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    private async Task WriteReplyAsync(Stream pipe, FileSecurityReply reply, CancellationToken cancellation)
    {
        // Same masks RequestAsync reads with, so a reply that would fail the requester's checks is
        // refused before anything is written.
        var discretionary = _sections & (PermissionSections.Owner | PermissionSections.Group
                                         | PermissionSections.Dacl | PermissionSections.DaclProtection);
        var audit = _sections & PermissionSections.Sacl;
        if (reply.Outcome == FileSecurityOutcome.Inspected)
        {
            if (_sections == PermissionSections.None || reply.Inspection is not { } inspected || reply.Apply is not null)
                throw InvalidReply();
            ValidateObservation(inspected.Discretionary, discretionary);
            ValidateObservation(inspected.Audit, audit);
        }
        else if (reply.Outcome == FileSecurityOutcome.ChangeReported)
        {
            if (reply.Apply is not { } applied || reply.Inspection is not null)
                throw InvalidReply();
            ValidateApply(applied);
        }
        else if (reply.Outcome is not (FileSecurityOutcome.Refused or FileSecurityOutcome.Failed)
                 || reply.Inspection is not null || reply.Apply is not null)
        {
            throw InvalidReply();
        }

        // The response header is the request with byte 1 overwritten by the outcome, matching the
        // check in RequestAsync.
        var response = (byte[])_request.Clone();
        response[1] = (byte)reply.Outcome;
        await pipe.WriteAsync(response, cancellation).ConfigureAwait(false);
        if (reply.Inspection is { } report)
        {
            await WriteObservationAsync(pipe, report.Discretionary, cancellation).ConfigureAwait(false);
            await WriteObservationAsync(pipe, report.Audit, cancellation).ConfigureAwait(false);
        }
        if (reply.Apply is { } result)
        {
            var payload = new byte[ApplySize];
            payload[0] = (byte)result.Status;
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(1), result.NativeError);
            // An absent revision leaves bytes 5 to 36 zero, which ReadApplyAsync reads back as
            // null.
            if (result.ObservedRevision is { } revision) Convert.FromHexString(revision).CopyTo(payload, 5);
            await pipe.WriteAsync(payload, cancellation).ConfigureAwait(false);
        }
    }

    private async Task<FileSecurityApply> ReadApplyAsync(Stream pipe, CancellationToken cancellation)
    {
        var payload = new byte[ApplySize];
        await pipe.ReadExactlyAsync(payload, cancellation).ConfigureAwait(false);
        // All-zero revision bytes mean no revision; otherwise the 32 bytes become a 64-character
        // uppercase hex string.
        var revision = payload.AsSpan(5).IndexOfAnyExcept((byte)0) < 0
            ? null : Convert.ToHexString(payload.AsSpan(5));
        var result = new FileSecurityApply((FileSecurityChangeStatus)payload[0],
            BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(1)), revision);
        ValidateApply(result);
        return result;
    }

    private void ValidateApply(FileSecurityApply result)
    {
        // A revision made only of '0' characters is rejected, because on the wire it would be
        // indistinguishable from no revision.
        if (_change is null
                || (result.ObservedRevision is not null
                    && (!NtfsMetadataProtocol.ValidNonce(result.ObservedRevision)
                        || result.ObservedRevision.AsSpan().IndexOfAnyExcept('0') < 0)))
            throw InvalidReply();
        // Status must agree with the other fields: Verified needs error 0 and the expected
        // revision; Conflict needs error 0 and no revision; FailedBeforeChange needs no revision,
        // or a nonzero error with the pre-change revision; Uncertain accepts anything; unknown
        // status bytes fail.
        var coherent = result.Status switch
        {
            FileSecurityChangeStatus.Verified =>
                result.NativeError == 0 && result.ObservedRevision == _change.Expected,
            FileSecurityChangeStatus.Conflict =>
                result.NativeError == 0 && result.ObservedRevision is null,
            FileSecurityChangeStatus.FailedBeforeChange =>
                result.ObservedRevision is null || (result.NativeError != 0 && result.ObservedRevision == _change.Before),
            FileSecurityChangeStatus.Uncertain => true,
            _ => false,
        };
        if (!coherent) throw InvalidReply();
    }

    private static async Task WriteObservationAsync(
        Stream pipe, FileSecurityDescriptorRead observation, CancellationToken cancellation)
    {
        var frame = new byte[ObservationSize];
        frame[0] = (byte)observation.Status;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), observation.NativeError);
        // A missing descriptor is sent as length 0 with no body.
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5), observation.Descriptor?.Length ?? 0);
        await pipe.WriteAsync(frame, cancellation).ConfigureAwait(false);
        if (observation.Descriptor is { } descriptor)
            await pipe.WriteAsync(descriptor, cancellation).ConfigureAwait(false);
    }

    private static async Task<FileSecurityDescriptorRead> ReadObservationAsync(
        Stream pipe, PermissionSections sections, CancellationToken cancellation)
    {
        var prefix = new byte[ObservationSize];
        await pipe.ReadExactlyAsync(prefix, cancellation).ConfigureAwait(false);
        var status = (PermissionReadStatus)prefix[0];
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(5));
        // Length is capped at 1048576 bytes before allocating, and a nonzero length must go with
        // Available and vice versa; Available with length 0 fails, and an unrequested half must
        // send no bytes.
        if (length is < 0 or > 1048576 || (length > 0) != (status == PermissionReadStatus.Available)
            || (sections == PermissionSections.None && length != 0))
            throw InvalidReply();
        byte[]? descriptor = null;
        if (length > 0)
        {
            descriptor = new byte[length];
            await pipe.ReadExactlyAsync(descriptor, cancellation).ConfigureAwait(false);
        }
        var report = new FileSecurityDescriptorRead(status, descriptor,
            BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(1)));
        ValidateObservation(report, sections);
        return report;
    }

    private static void ValidateObservation(
        FileSecurityDescriptorRead report, PermissionSections sections)
    {
        if (sections == PermissionSections.None)
        {
            // An unrequested half must be NotRequested with no descriptor and error 0.
            if (report.Status != PermissionReadStatus.NotRequested || report.Descriptor is not null
                || report.NativeError != 0)
                throw InvalidReply();
            return;
        }
        if (report.Status == PermissionReadStatus.Available)
        {
            // At least 20 bytes, the self-relative descriptor header whose owner, group, SACL and
            // DACL offsets sit at 4, 8, 12 and 16.
            if (report.Descriptor is not { Length: >= 20 and <= 1048576 } descriptor
                || report.NativeError != 0)
                throw InvalidReply();
            WindowsPermissionDescriptor.Control(descriptor);
            // A component may be present only if requested: with a discretionary mask of Owner |
            // Dacl, a nonzero group offset at 8 or SACL offset at 12 is rejected.
            if (UnexpectedOffset(descriptor, 4, sections, PermissionSections.Owner)
                || UnexpectedOffset(descriptor, 8, sections, PermissionSections.Group)
                || UnexpectedOffset(descriptor, 12, sections, PermissionSections.Sacl)
                || UnexpectedOffset(descriptor, 16, sections,
                    PermissionSections.Dacl | PermissionSections.DaclProtection))
                throw InvalidReply();
        }
        else if (report.Descriptor is not null
                 || report.Status is not (PermissionReadStatus.PrivilegePresent or PermissionReadStatus.AccessDenied
                         or PermissionReadStatus.IntegrityDenied or PermissionReadStatus.TooLarge
                         or PermissionReadStatus.InternalFailure or PermissionReadStatus.Changed))
        {
            throw InvalidReply();
        }
    }

    /// <summary>
    /// True when none of the allowed sections were requested yet the offset field is nonzero; DACL
    /// presence is allowed by either Dacl or DaclProtection.
    /// </summary>
    private static bool UnexpectedOffset(byte[] descriptor, int offset, PermissionSections actual,
        PermissionSections allowed)
        => (actual & allowed) == PermissionSections.None
           && BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(offset, 4)) != 0;

    private static InvalidDataException InvalidReply()
        => new("The file security reply does not match this request.");
}
