using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.Analysis;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>The frame kinds of an NTFS metadata session. The client's first frame, Hello, is the
/// helper's Start.</summary>
internal enum NtfsMetadataMessage
{
    Hello,
    Start = Hello,
    Accepted,
    ObservationBatch,
    Progress,
    Issue,
    Pause,
    Paused,
    Resume,
    Cancel,
    Complete,
    Refused,
}

/// <summary>How the helper ended the enumeration, as carried by a Complete frame.</summary>
internal enum NtfsMetadataCompletion { Finished, Partial, Canceled }

/// <summary>Why the helper stopped or reported an issue, as carried by Issue and Refused frames.</summary>
internal enum NtfsMetadataIssue { LimitReached, ChangedVolume, InvalidRecords, UnsupportedVolume, TimedOut, Unavailable }

/// <summary>One frame: its kind and its JSON payload (an object).</summary>
internal sealed record NtfsMetadataFrame(NtfsMetadataMessage Kind, JsonElement Payload);

/// <summary>One directory record as the helper sends it: the raw UTF-16LE name in base64, the file
/// references as hexadecimal text and the attribute bits.</summary>
internal sealed record NtfsMetadataRecord(string NameUtf16, string ObjectId, string ParentId, uint Attributes);

/// <summary>One page of records read from the volume.</summary>
internal sealed record NtfsMetadataPage(ImmutableArray<NtfsMetadataRecord> Records);

/// <summary>
/// Wire format of the metadata channel. A frame is a little-endian uint32 length followed by that
/// many bytes of UTF-8 JSON: {"Nonce", "Sequence", "Kind", "Payload"}. The nonce binds the frame to
/// the approved session, and the sequence number to its place in one direction of the stream.
/// </summary>
internal static class NtfsMetadataProtocol
{
    /// <summary>A batch of 5,000 records stays far below this bound.</summary>
    const int MaximumFrameBytes = 16 * 1024 * 1024;

    internal static InvalidDataException InvalidFrame() => new("The NTFS metadata frame is invalid.");

    /// <summary>A nonce is 32 random bytes as 64 uppercase hexadecimal digits.</summary>
    internal static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    internal static bool ValidNonce(string? nonce) =>
        nonce is { Length: 64 } && nonce.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") < 0;

    internal static uint ReadCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var count) ? count : throw InvalidFrame();

    internal static void ValidatePayload(NtfsMetadataMessage kind, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw InvalidFrame();
        string[] expected = kind switch
        {
            NtfsMetadataMessage.Accepted => ["RootId"],
            NtfsMetadataMessage.ObservationBatch => ["Records"],
            NtfsMetadataMessage.Progress => ["Seen"],
            NtfsMetadataMessage.Complete => ["Seen", "Outcome"],
            NtfsMetadataMessage.Issue or NtfsMetadataMessage.Refused => ["Code"],
            _ => [],
        };
        // Exactly the listed properties, once each and nothing else.
        var count = 0;
        foreach (var property in payload.EnumerateObject())
        {
            if (Array.IndexOf(expected, property.Name) < 0) throw InvalidFrame();
            count++;
        }
        if (count != expected.Length) throw InvalidFrame();
        switch (kind)
        {
            case NtfsMetadataMessage.Accepted:
                if (payload.GetProperty("RootId").ValueKind != JsonValueKind.String) throw InvalidFrame();
                break;
            case NtfsMetadataMessage.ObservationBatch:
                var records = payload.GetProperty("Records");
                if (records.ValueKind != JsonValueKind.Array) throw InvalidFrame();
                foreach (var record in records.EnumerateArray()) ReadObservation(record);
                break;
            case NtfsMetadataMessage.Progress:
                ReadCount(payload.GetProperty("Seen"));
                break;
            case NtfsMetadataMessage.Complete:
                ReadCount(payload.GetProperty("Seen"));
                RequireName<NtfsMetadataCompletion>(payload.GetProperty("Outcome"));
                break;
            case NtfsMetadataMessage.Issue or NtfsMetadataMessage.Refused:
                RequireName<NtfsMetadataIssue>(payload.GetProperty("Code"));
                break;
        }
    }

    static void RequireName<T>(JsonElement value) where T : struct, Enum
    {
        if (value.ValueKind != JsonValueKind.String || !Enum.GetNames<T>().Contains(value.GetString(), StringComparer.Ordinal))
            throw InvalidFrame();
    }

    /// <summary>Both references must be nonzero and the name a valid NTFS name.</summary>
    internal static AnalysisNtfsObservation ReadObservation(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("NameUtf16", out var name) || name.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("ObjectId", out var objectId) || !item.TryGetProperty("ParentId", out var parentId)
            || !item.TryGetProperty("Attributes", out var attributes) || !attributes.TryGetUInt32(out var bits))
            throw InvalidFrame();
        byte[] raw;
        try { raw = Convert.FromBase64String(name.GetString()!); }
        catch (FormatException) { throw InvalidFrame(); }
        var id = ReadId(objectId);
        var parent = ReadId(parentId);
        if (id == 0 || parent == 0 || !AnalysisNtfsObservation.ValidName(raw)) throw InvalidFrame();
        return new AnalysisNtfsObservation(id, parent, bits, ImmutableArray.Create(raw));
    }

    static UInt128 ReadId(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 32 } text
        && UInt128.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id)
            ? id : throw InvalidFrame();

    internal static NtfsMetadataRecord Record(UInt128 objectId, UInt128 parentId, uint attributes, ReadOnlySpan<byte> rawName) =>
        new(Convert.ToBase64String(rawName), objectId.ToString("X", CultureInfo.InvariantCulture),
            parentId.ToString("X", CultureInfo.InvariantCulture), attributes);

    internal static async ValueTask<NtfsMetadataFrame> ReadAsync(Stream stream, string nonce, uint sequence, CancellationToken cancellation)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, cancellation).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is < 2 or > MaximumFrameBytes) throw InvalidFrame();
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellation).ConfigureAwait(false);
        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { throw InvalidFrame(); }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Nonce", out var frameNonce) || frameNonce.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("Sequence", out var frameSequence) || !frameSequence.TryGetUInt32(out var number)
                || !root.TryGetProperty("Kind", out var kindText) || kindText.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("Payload", out var payload))
                throw InvalidFrame();
            // The nonce is compared in constant time; a frame of another session or out of order is refused.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(frameNonce.GetString()!), System.Text.Encoding.ASCII.GetBytes(nonce))
                || number != sequence)
                throw InvalidFrame();
            var name = kindText.GetString()!;
            if (!Enum.GetNames<NtfsMetadataMessage>().Contains(name, StringComparer.Ordinal)) throw InvalidFrame();
            var kind = Enum.Parse<NtfsMetadataMessage>(name);
            var copy = payload.Clone();
            ValidatePayload(kind, copy);
            return new NtfsMetadataFrame(kind, copy);
        }
    }

    internal static async ValueTask WriteAsync(Stream stream, string nonce, uint sequence, NtfsMetadataFrame frame, CancellationToken cancellation)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Nonce = nonce,
            Sequence = sequence,
            Kind = frame.Kind == NtfsMetadataMessage.Hello ? nameof(NtfsMetadataMessage.Hello) : frame.Kind.ToString(),
            frame.Payload,
        });
        if (body.Length > MaximumFrameBytes) throw InvalidFrame();
        var buffer = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, body.Length);
        body.CopyTo(buffer, 4);
        await stream.WriteAsync(buffer, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }
}
