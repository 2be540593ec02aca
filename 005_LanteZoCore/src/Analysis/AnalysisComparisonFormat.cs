/*
 * Writes, reads and checks a comparison container made of one JSON header line, two embedded
 * inventory encodings whose byte lengths the header declares, and one JSON trailer line that
 * carries a lowercase hex SHA-256 of every byte before it. Writers encode each inventory twice:
 * first into a Counter to learn its length for the header, then through a HashWriter, and they
 * fail if the second pass gives a different length. Readers take the header with Line and cut each
 * inventory out with a hashing Slice over one shared buffered stream. They then compare
 * identities, checksum, end of stream, privacy flags, root mappings and focus before the decoded
 * inputs pass to the result. The external, indexed and inspection paths run raw reads on
 * DeviceIoScheduler workers, parse on the thread pool, and share static semaphores that admit two
 * loads and two inspections at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Private comparison container: a manifest, two embedded inventories and a checksum trailer.</summary>
public static class AnalysisComparisonFormat
{
    /// <summary>
    /// Upper bound for one header line, newline included. Encode refuses a JSON body of this size
    /// or more, so a body plus its newline never exceeds what Line accepts when called with this
    /// maximum.
    /// </summary>
    private const int HeaderBytes = 128 * 1024;
    /// <summary>
    /// Whole-container cap of 8 GiB. It applies to each declared inventory length, to the sum of
    /// header, both inventories and a 256-byte trailer allowance, and to the raw input length on
    /// external reads.
    /// </summary>
    private const long MaximumBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// UTF-8 without a byte order mark that throws on invalid bytes. Document relies on that throw
    /// to reject malformed text, and labels and root identifiers are measured in bytes with it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Admits at most two concurrent external loads, shared by ReadExternalAsync and
    /// ReadExternalIndexedAsync. Each method waits before its try block, so a canceled wait never
    /// reaches the finally that releases a slot.
    /// </summary>
    private static readonly SemaphoreSlim ExternalLoads = new(2, 2);
    /// <summary>
    /// Separate two-slot limit for InspectContainerAsync, so inspections never take the slots that
    /// loads wait on.
    /// </summary>
    private static readonly SemaphoreSlim Inspections = new(2, 2);

    /// <summary>
    /// Every format violation in this class surfaces through this helper as InvalidDataException,
    /// apart from argument and cancellation errors.
    /// </summary>
    private static InvalidDataException Invalid(string message) => new(message);

    /// <summary>
    /// Encodes both snapshots twice. The first pass into Counters only measures lengths so the
    /// header can declare them. The second pass through a HashWriter emits them after the header,
    /// and a length mismatch means a snapshot produced different bytes, so the write fails;
    /// whatever was already written stays in destination. The trailer goes to destination directly,
    /// so it is excluded from the SHA-256 it carries.
    /// </summary>
    public static void Write(
        Stream destination,
        Guid id,
        AnalysisSnapshot previous,
        AnalysisSnapshot current,
        AnalysisComparisonView view,
        IReadOnlyDictionary<string, string> structuralRoots,
        string previousLabel,
        CancellationToken cancellation = default,
        IReadOnlyDictionary<string, string> previousRootDisplayIds = null,
        IReadOnlyDictionary<string, string> currentRootDisplayIds = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        if (!destination.CanWrite || id == Guid.Empty)
            throw new ArgumentException("A writable private stream and comparison identity are required.");

        // View and label are checked before any encoding work, so bad arguments fail without
        // touching destination.
        AnalysisComparisonView.Validate(view);
        Label(previousLabel);
        // Converts the root mapping to 1-based position strings; a null mapping stays null and is
        // written as JSON null.
        var roots = WireRoots(previous.Roots, current.Roots, structuralRoots);
        // One display id per root in root order; with no dictionary given, each root's own Id is
        // used.
        var previousRootIds = RootDisplayIds(previous.Roots, previousRootDisplayIds);
        var currentRootIds = RootDisplayIds(current.Roots, currentRootDisplayIds);
        // Fresh inventory identities on every write. The header records them, and Read requires
        // the decoded inventories to carry exactly these ids.
        var previousId = Guid.NewGuid();
        var currentId = Guid.NewGuid();

        // Counters discard the bytes and only add up lengths, checking cancellation and the 8 GiB
        // cap on each write.
        using var previousCount = new Counter(cancellation);
        using var currentCount = new Counter(cancellation);
        AnalysisInventoryFormat.Write(previousCount, previous, previousId, cancellation);
        AnalysisInventoryFormat.Write(currentCount, current, currentId, cancellation);
        // Declared taint is the join of both snapshots' flags; readers later require every
        // declared flag to reappear in the join of the decoded inputs.
        var taint = AnalysisPrivacy.Join([previous.Taint, current.Taint]);
        var header = Header(
            id,
            previousId,
            currentId,
            previousCount.Bytes,
            currentCount.Bytes,
            DateTimeOffset.UtcNow,
            previousLabel,
            taint,
            roots,
            view,
            previousRootIds,
            currentRootIds);
        // Written as a subtraction so the sum cannot overflow; 256 reserves room for the trailer.
        // Example: a 2,000-byte header and a 3 GiB current inventory allow previous at most 8 GiB
        // minus 3 GiB minus 2,256 bytes.
        if (previousCount.Bytes > MaximumBytes - header.Length - currentCount.Bytes - 256)
            throw Invalid("Saved comparison exceeds the private bundle size limit.");

        // The digest covers the header and then both inventories in that order, which is the order
        // readers feed their own digest.
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var writer = new HashWriter(destination, digest, cancellation);
        writer.Write(header);
        // Offset after the header; the difference after the next write is the length this pass
        // produced, compared with the first pass.
        var start = writer.Bytes;
        AnalysisInventoryFormat.Write(writer, previous, previousId, cancellation);
        if (writer.Bytes - start != previousCount.Bytes)
            throw Invalid("The previous captured input changed during encoding.");

        start = writer.Bytes;
        AnalysisInventoryFormat.Write(writer, current, currentId, cancellation);
        if (writer.Bytes - start != currentCount.Bytes)
            throw Invalid("The current captured input changed during encoding.");

        cancellation.ThrowIfCancellationRequested();
        // The trailer reuses Encode, so it is one JSON line; its two short fields and 64 hex
        // digits stay under the 256 bytes readers allow for it.
        var trailer = Encode(w =>
        {
            w.WriteString("kind", "comparison-trailer");
            w.WriteString("sha256", Convert.ToHexStringLower(digest.GetHashAndReset()));
        });
        // Written to destination rather than writer, so the trailer neither enters the digest nor
        // counts toward writer.Bytes.
        destination.Write(trailer);
    }

    /// <summary>
    /// Decodes a container in one forward pass over the caller's stream. NonClosing keeps disposal
    /// of the BufferedStream from closing that stream. On any failed check, the inventories decoded
    /// so far are disposed by the finally and nothing is returned.
    /// </summary>
    public static AnalysisSavedComparison Read(Stream source, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead)
            throw new ArgumentException("A readable private stream is required.");

        // One BufferedStream serves the header, both slices and the trailer. Its read-ahead is
        // never lost between sections, because Slice hands out only the declared count and Line
        // stops at the newline.
        using var buffered = new BufferedStream(new NonClosing(source), 65_536);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Header bytes, newline included, enter the digest before parsing, in the same order Write
        // hashed them.
        var header = Line(buffered, HeaderBytes, cancellation);
        digest.AppendData(header);
        var parsed = ParseHeader(header);
        var view = parsed.View;

        AnalysisInventory previous = null;
        AnalysisInventory current = null;
        try
        {
            // Slice caps reads at the declared length and hashes what passes through it. A
            // Remaining above zero afterwards means the inventory decoder stopped before the
            // declared end.
            using (var slice = new Slice(buffered, parsed.PreviousBytes, digest, cancellation))
            {
                previous = AnalysisInventoryFormat.Read(slice, cancellation);
                if (slice.Remaining != 0)
                    throw Invalid("Previous comparison input has trailing data.");
            }

            using (var slice = new Slice(buffered, parsed.CurrentBytes, digest, cancellation))
            {
                current = AnalysisInventoryFormat.Read(slice, cancellation);
                if (slice.Remaining != 0)
                    throw Invalid("Current comparison input has trailing data.");
            }

            // Binds the header to the exact embedded inventories: the ids Write generated must
            // come back from the decoded data.
            if (previous.InventoryId != parsed.PreviousId || current.InventoryId != parsed.CurrentId)
                throw Invalid("Saved comparison input identity mismatch.");

            // The trailer line is limited to 256 bytes; the using disposes the JsonDocument.
            using var trailer = Document(Line(buffered, 256, cancellation));
            Fields(trailer.RootElement, "kind", "sha256");
            // The conditions short-circuit, so the digest is finalized only after the kind
            // matches. ReadByte must then return -1, meaning nothing follows the trailer.
            if (Text(trailer.RootElement, "kind") != "comparison-trailer" ||
                Text(trailer.RootElement, "sha256") != Convert.ToHexStringLower(digest.GetHashAndReset()) ||
                buffered.ReadByte() != -1)
            {
                throw Invalid("Saved comparison checksum or final boundary is invalid.");
            }

            // Subset test: each flag the header declares must appear in the join of the inputs,
            // while inputs may carry more. Example: header 3, inputs joined to 1 gives 1 & 3 = 1,
            // not 3, so the file is rejected.
            if ((AnalysisPrivacy.Join([previous.Snapshot.Taint, current.Snapshot.Taint]) & parsed.Taint) != parsed.Taint)
                throw Invalid("Saved comparison privacy declarations disagree with their inputs.");

            // Each parsed pair's key must equal the Id of a root in previous and its value the Id
            // of a root in current.
            ValidateRoots(previous.Snapshot.Roots, current.Snapshot.Roots, parsed.Roots);
            // FocusNode zero means no focus. Otherwise the node must exist in the side
            // PreviousFocus selects.
            if (view.FocusNode != 0 &&
                !(view.PreviousFocus ? previous.Snapshot : current.Snapshot).Nodes.Any(n => n.Id == view.FocusNode))
            {
                throw Invalid("Saved comparison focus does not belong to its captured input.");
            }

            cancellation.ThrowIfCancellationRequested();
            var result = new AnalysisSavedComparison(
                parsed.Id,
                previous,
                current,
                view,
                parsed.Roots,
                parsed.Label,
                parsed.SavedUtc,
                parsed.Taint,
                BindRootDisplayIds(previous.Snapshot.Roots, parsed.PreviousRootIds),
                BindRootDisplayIds(current.Snapshot.Roots, parsed.CurrentRootIds));
            // Clearing the locals hands the inventories to result, so the finally no longer
            // disposes them.
            current = null;
            previous = null;
            return result;
        }
        finally
        {
            previous?.Dispose();
            current?.Dispose();
        }
    }

    /// <summary>
    /// Validates the mapping against root Ids, then rewrites each side as the 1-based position of
    /// that root. Example: previous roots [A, B], current [X, Y, Z], mapping B to Z becomes "2" to
    /// "3".
    /// </summary>
    private static ImmutableDictionary<string, string> WireRoots(
        ImmutableArray<RootBinding> previous,
        ImmutableArray<RootBinding> current,
        IReadOnlyDictionary<string, string> roots)
    {
        if (roots is null)
            return null;
        ValidateRoots(previous, current, roots);
        return roots.ToImmutableDictionary(
            pair => WireId(previous, pair.Key),
            pair => WireId(current, pair.Value),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// A mapping needs 1 to 32 pairs, no two keys sharing a value, each key among the previous root
    /// Ids and each value among the current ones. A null mapping means none and passes unchecked.
    /// </summary>
    private static void ValidateRoots(
        ImmutableArray<RootBinding> previous,
        ImmutableArray<RootBinding> current,
        IReadOnlyDictionary<string, string> roots)
    {
        if (roots is null)
            return;
        if (roots.Count is < 1 or > 32 ||
            roots.Values.Distinct(StringComparer.Ordinal).Count() != roots.Count ||
            roots.Any(pair =>
                !previous.Any(root => root.Id == pair.Key) ||
                !current.Any(root => root.Id == pair.Value)))
        {
            throw Invalid("Invalid saved structural root mapping.");
        }
    }

    /// <summary>
    /// A label must be non-null, pass WellFormedText and take at most 240 UTF-8 bytes.
    /// </summary>
    private static void Label(string value)
    {
        if (value is null ||
            !AnalysisPrivateInventoryStore.WellFormedText(value) ||
            Utf8.GetByteCount(value) > 240)
        {
            throw Invalid("Invalid previous comparison label.");
        }
    }

    /// <summary>
    /// Wraps the caller's properties in one JSON object followed by a newline. Utf8JsonWriter
    /// escapes control characters inside strings, so the appended newline is the only raw newline
    /// in the line, which is what Line splits on.
    /// </summary>
    private static byte[] Encode(Action<Utf8JsonWriter> write)
    {
        using var buffer = new MemoryStream();
        // The inner using disposes the writer, flushing it into buffer before the length check
        // below.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        // Checked on the body alone, so with the newline the line is at most HeaderBytes, exactly
        // what Line accepts for headers.
        if (buffer.Length >= HeaderBytes)
            throw Invalid("Saved comparison metadata limit reached.");
        buffer.WriteByte((byte)'\n');
        return buffer.ToArray();
    }

    /// <summary>
    /// Reads one byte at a time so it never consumes past the newline; every caller passes a
    /// buffered stream, which keeps single-byte reads cheap. The returned array includes the
    /// newline. Example: with maximum 256, 256 bytes without a newline fail as over the limit, and
    /// end of stream before any newline fails as truncated.
    /// </summary>
    private static byte[] Line(Stream source, int maximum, CancellationToken cancellation)
    {
        using var line = new MemoryStream();
        for (var index = 0; index < maximum; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var next = source.ReadByte();
            if (next < 0)
                throw Invalid("Saved comparison record is truncated.");
            line.WriteByte((byte)next);
            if (next == '\n')
                return line.ToArray();
        }
        throw Invalid("Saved comparison record exceeds its limit.");
    }

    /// <summary>
    /// Parses one header or trailer line. The GetString result is discarded; the call only makes
    /// the strict encoding throw on invalid UTF-8. Both that and JSON errors become one
    /// InvalidDataException. MaxDepth 16 bounds nesting, and the trailing newline is whitespace the
    /// parser accepts.
    /// </summary>
    private static JsonDocument Document(byte[] bytes)
    {
        try
        {
            Utf8.GetString(bytes);
            return JsonDocument.Parse(bytes.AsMemory(), new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (Exception error) when (error is JsonException or DecoderFallbackException)
        {
            throw Invalid("Invalid saved comparison JSON.");
        }
    }

    /// <summary>
    /// The object's property set must equal names exactly. Unknown names, repeated names
    /// (JsonDocument keeps duplicates) and missing names all fail. Each added name is in names and
    /// unique, so a seen count equal to names.Length means every name appeared.
    /// </summary>
    private static void Fields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid("Invalid saved comparison object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                throw Invalid("Unknown or duplicate saved comparison property.");
        }
        if (seen.Count != names.Length)
            throw Invalid("Missing saved comparison property.");
    }

    /// <summary>
    /// Only JSON strings are accepted; callers run Fields first, so GetProperty finds the property.
    /// </summary>
    private static string Text(JsonElement parent, string name)
    {
        if (parent.GetProperty(name).ValueKind != JsonValueKind.String)
            throw Invalid("Saved comparison field must be a string.");
        return parent.GetProperty(name).GetString();
    }

    /// <summary>
    /// Only the hyphenated "D" form without braces parses, and the all-zero Guid is refused.
    /// </summary>
    private static Guid Id(JsonElement parent, string name)
    {
        if (!Guid.TryParseExact(Text(parent, name), "D", out var id) || id == Guid.Empty)
            throw Invalid("Invalid saved comparison identity.");
        return id;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the round trip rejects leading zeros.
    /// Example: "0123" parses to 123, but "123" differs from "0123", so it fails; "0" fails as not
    /// positive.
    /// </summary>
    private static long Count(JsonElement parent, string name)
    {
        if (!long.TryParse(Text(parent, name), NumberStyles.None, CultureInfo.InvariantCulture, out var count) ||
            count <= 0 ||
            count > MaximumBytes ||
            count.ToString(CultureInfo.InvariantCulture) != Text(parent, name))
        {
            throw Invalid("Invalid saved comparison byte count.");
        }
        return count;
    }

    /// <summary>
    /// Same canonical decimal form as Count, but zero is allowed; values beyond int range fail
    /// TryParse.
    /// </summary>
    private static int Integer(JsonElement parent, string name)
    {
        if (!int.TryParse(Text(parent, name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
            value.ToString(CultureInfo.InvariantCulture) != Text(parent, name))
        {
            throw Invalid("Invalid saved comparison integer.");
        }
        return value;
    }

    /// <summary>Validate and materialize one constrained saved comparison from private storage.</summary>
    public static async Task<AnalysisSavedComparison> ReadExternalAsync(
        DeviceIoScheduler io,
        string device,
        Func<AnalysisInventoryInput> openInput,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(openInput);
        // Admission is checked before taking a slot, so a refused load never waits on the
        // semaphore.
        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
            throw new InvalidOperationException(refusal);

        await ExternalLoads.WaitAsync(cancellation).ConfigureAwait(false);
        // Linked to the caller's token; either side of the pipeline cancels it to stop the other.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The producer loop below reads chunks on the device scheduler, and the decoder task
        // consumes them through ExternalPipeReader. Capacity 2 in Wait mode keeps at most two
        // chunks queued, so device reads and decoding overlap with bounded memory.
        var pipe = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // reservation holds what AnalysisInventoryFormat.Reserve granted and is released in the
        // finally; bytes totals raw bytes read for the 8 GiB guard.
        long reservation = 0;
        long bytes = 0;
        AnalysisInventoryInput input = null;
        AnalysisSavedComparison result = null;
        Task<AnalysisSavedComparison> decoder = null;
        // Errors from the body are kept here so the finally can cancel, drain the decoder and
        // release resources before one exception is rethrown.
        Exception failure = null;
        try
        {
            try
            {
                AnalysisInventoryFormat.Reserve(2 * 1024 * 1024, ref reservation);
                // Opens and verifies the input on a device worker; the length window is checked
                // once, at open.
                await AnalysisIo.Run<bool>(io, (AnalysisIoDevices)device, token =>
                {
                    token.ThrowIfCancellationRequested();
                    input = openInput();
                    input.Verify();
                    if (input.Stream.Length is < 1 or > MaximumBytes)
                        throw Invalid("The comparison exceeds the 8 GiB input limit.");
                    return true;
                }, stop.Token).ConfigureAwait(false);

                // Runs the synchronous Read on the thread pool. CancellationToken.None makes sure
                // the task starts, so the finally can always await it. On failure it cancels stop,
                // which frees the producer from a device read or from a WriteAsync waiting on a
                // full channel.
                decoder = Task.Run(() =>
                {
                    try
                    {
                        using var reader = new ExternalPipeReader(pipe.Reader, stop.Token);
                        return Read(reader, stop.Token);
                    }
                    catch
                    {
                        stop.Cancel();
                        throw;
                    }
                }, CancellationToken.None);

                while (true)
                {
                    // Each chunk gets its own 64 KiB array, because a queued chunk may still be
                    // read while the next is filled. The input is verified before and after each
                    // read, and the guard runs before bytes grows, so the total never exceeds the
                    // cap.
                    var chunk = await AnalysisIo.Run<Memory<byte>>(io, (AnalysisIoDevices)device, token =>
                    {
                        token.ThrowIfCancellationRequested();
                        input.Verify();
                        var buffer = new byte[65_536];
                        var read = input.Stream.Read(buffer);
                        input.Verify();
                        if (read > MaximumBytes - bytes)
                            throw Invalid("The comparison exceeds the 8 GiB input limit.");
                        bytes += read;
                        return buffer.AsMemory(0, read);
                    }, stop.Token).ConfigureAwait(false);
                    // A zero-length read is end of input and ends the loop.
                    if (chunk.IsEmpty)
                        break;
                    await pipe.Writer.WriteAsync(chunk, stop.Token).ConfigureAwait(false);
                }

                // Completing the writer lets ExternalPipeReader return 0 once the queue drains,
                // which is how Read sees end of stream before its final boundary check.
                pipe.Writer.TryComplete();
                result = await decoder.ConfigureAwait(false);
                // One more verification covers the time the decoder spent after the last read.
                await AnalysisIo.Run<bool>(io, (AnalysisIoDevices)device, token =>
                {
                    token.ThrowIfCancellationRequested();
                    input.Verify();
                    return true;
                }, stop.Token).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                failure = error;
            }
        }
        finally
        {
            // stop is canceled in every case so a decoder still waiting on the channel wakes up.
            // TryComplete has no effect if the writer was already completed.
            stop.Cancel();
            pipe.Writer.TryComplete(failure);
            if (decoder is not null)
            {
                try
                {
                    // result already taken is kept. Example: the decoder throws
                    // InvalidDataException and cancels stop, and the producer's WriteAsync then
                    // fails with OperationCanceledException; the branch below replaces that with
                    // the decoder's error.
                    result ??= await decoder.ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // A cancellation or empty failure is replaced by the decoder's error. A
                    // different non-cancellation error is combined with it. The identity test
                    // avoids pairing the decoder's exception with itself when the body's await
                    // already stored it.
                    if (failure is null or OperationCanceledException)
                        failure = error;
                    else if (error is not OperationCanceledException && error != failure)
                        failure = new AggregateException(failure, error);
                }
            }

            try
            {
                // The opened input is released through the device scheduler, and an error here is
                // combined with any earlier failure.
                if (input is not null)
                    await AnalysisIo.ReleaseScratchAsync(io, (AnalysisIoDevices)device, input).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                failure = failure is null ? error : new AggregateException(failure, error);
            }
            finally
            {
                // Reservation and semaphore are released even if scratch release throws.
                AnalysisInventoryFormat.Release(reservation);
                ExternalLoads.Release();
            }
        }

        // A result finished before a later failure is disposed, and ExceptionDispatchInfo rethrows
        // the kept exception with its original stack trace.
        if (failure is not null)
        {
            result?.Dispose();
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // Without a failure, the body's await of the decoder has set result; the throw only guards
        // that expectation.
        return result ?? throw Invalid("The comparison did not finish validation.");
    }

    /// <summary>
    /// Turns one header line into ParsedHeader, checking each field before use: exact property set,
    /// schema, distinct identities, sizes, label, save time, taint, view, roots and root id arrays.
    /// </summary>
    private static ParsedHeader ParseHeader(byte[] header)
    {
        using var document = Document(header);
        var root = document.RootElement;
        Fields(
            root,
            "kind",
            "schema",
            "comparison",
            "previous",
            "current",
            "previousBytes",
            "currentBytes",
            "savedUtc",
            "previousLabel",
            "taint",
            "roots",
            "view",
            "previousRootIds",
            "currentRootIds");
        // Only kind "comparison-manifest" with schema "1" is accepted.
        if (Text(root, "kind") != "comparison-manifest" || Text(root, "schema") != "1")
            throw Invalid("Unsupported saved comparison schema.");

        var id = Id(root, "comparison");
        var previous = Id(root, "previous");
        var current = Id(root, "current");
        // The comparison id and both inventory ids must all differ from one another.
        if (previous == current || previous == id || current == id)
            throw Invalid("Conflicting saved comparison identities.");

        var previousBytes = Count(root, "previousBytes");
        var currentBytes = Count(root, "currentBytes");
        // Same bound as the writers, using the actual header length and the 256-byte trailer
        // allowance.
        if (previousBytes > MaximumBytes - header.Length - currentBytes - 256)
            throw Invalid("Saved comparison size limit reached.");

        var label = Text(root, "previousLabel");
        Label(label);
        // "O" is the round-trip pattern Header writes, so only that exact shape of time text
        // parses.
        if (!DateTimeOffset.TryParseExact(
                Text(root, "savedUtc"),
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var saved))
        {
            throw Invalid("Invalid comparison save time.");
        }

        // Taint is a nonzero value using only the three low bits, so 1 through 7 pass and 8 or 0
        // fail.
        var taint = (AnalysisTaint)Integer(root, "taint");
        if (taint == 0 || ((int)taint & ~7) != 0)
            throw Invalid("Invalid saved comparison privacy flags.");

        return new ParsedHeader(
            id,
            previous,
            current,
            previousBytes,
            currentBytes,
            label,
            saved,
            taint,
            ReadView(root.GetProperty("view")),
            ReadRoots(root.GetProperty("roots")),
            ReadRootIds(root.GetProperty("previousRootIds")),
            ReadRootIds(root.GetProperty("currentRootIds")));
    }

    /// <summary>Validate one container under a dataset-storage budget, then retain indexed inventories.</summary>
    public static Task<AnalysisSavedIndexedComparison> ReadPrivateIndexedAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices storageDevices,
        string inputDevice,
        string name,
        Func<AnalysisPrivateDirectory> createScratch,
        Func<AnalysisProfileQuota> createProfileQuota,
        Func<AnalysisPrivateDirectory> openDirectory,
        CancellationToken cancellation = default)
    {
        // The name is validated first. openDirectory is only called inside the openInput lambda,
        // which ReadExternalIndexedAsync invokes on a device worker.
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        ArgumentNullException.ThrowIfNull(openDirectory);
        return ReadExternalIndexedAsync(
            io,
            storageDevices,
            inputDevice,
            createScratch,
            createProfileQuota,
            () => AnalysisPrivateInventoryStore.BeginComparisonRead(openDirectory(), name, cancellation),
            cancellation);
    }

    /// <summary>Validate a bounded external comparison container before generated indexed inputs use storage devices.</summary>
    public static async Task<AnalysisSavedIndexedComparison> ReadExternalIndexedAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices storageDevices,
        string inputDevice,
        Func<AnalysisPrivateDirectory> createScratch,
        Func<AnalysisProfileQuota> createProfileQuota,
        Func<AnalysisInventoryInput> openInput,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(storageDevices);
        ArgumentNullException.ThrowIfNull(createScratch);
        ArgumentNullException.ThrowIfNull(createProfileQuota);
        ArgumentNullException.ThrowIfNull(openInput);
        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
            throw new InvalidOperationException(refusal);

        // Steps that read the container and touch storage run on the union of the storage devices
        // and the input device.
        var devices = storageDevices.Include(inputDevice);
        // Same two-slot semaphore as ReadExternalAsync, awaited before the try so the finally only
        // releases a slot that was taken.
        await ExternalLoads.WaitAsync(cancellation).ConfigureAwait(false);
        long reservation = 0;
        AnalysisScratchWorkspace workspace = null;
        IndexedInput input = null;
        AnalysisIndexedInventory previous = null;
        AnalysisIndexedInventory current = null;
        AnalysisSavedIndexedComparison result = null;
        try
        {
            AnalysisInventoryFormat.Reserve(2 * 1024 * 1024, ref reservation);
            // Setup step on a device worker: builds the scratch workspace and opens and measures
            // the input.
            await AnalysisIo.Run<bool>(io, devices, token =>
            {
                token.ThrowIfCancellationRequested();
                var scratch = createScratch();
                AnalysisProfileQuota quota = null;
                try
                {
                    // A profile quota is required; a null from the factory fails the import before
                    // any data is read.
                    quota = createProfileQuota() ??
                        throw new InvalidOperationException("Private profile capacity is required for a comparison import.");
                    // The workspace draws on a 4 GiB scratch budget shared through
                    // AnalysisScratchBudget.Shared and the profile quota.
                    workspace = new AnalysisScratchWorkspace(
                        scratch,
                        4L * 1024 * 1024 * 1024,
                        AnalysisScratchBudget.Shared,
                        quota,
                        null);
                    // Clearing scratch marks it as owned by the workspace, so the finally below
                    // does not close it.
                    scratch = null;
                    input = new IndexedInput(openInput());
                    input.Verify();
                    if (input.Length is < 1 or > MaximumBytes)
                        throw Invalid("The comparison exceeds the 8 GiB input limit.");
                }
                finally
                {
                    // The quota object is closed on the worker when this step ends, in every case.
                    // Scratch is closed only if no workspace took it.
                    try
                    {
                        if (quota is not null)
                            AnalysisIo.CloseOnWorker(quota);
                    }
                    finally
                    {
                        if (scratch is not null)
                            AnalysisIo.CloseOnWorker(scratch);
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false);

            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Raw reads stay on device workers, and JSON parsing runs on the thread pool.
            var header = await AnalysisIo.Run<byte[]>(io, devices, token =>
            {
                input.Verify();
                var line = Line(input.Buffered, HeaderBytes, token);
                input.Verify();
                return line;
            }, cancellation).ConfigureAwait(false);
            var parsed = await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                return ParseHeader(header);
            }, cancellation).ConfigureAwait(false);
            // The header enters the digest only after it parses, still ahead of the inventory
            // bytes.
            digest.AppendData(header);

            // Each embedded inventory loads through an EmbeddedInput over a Slice of the shared
            // buffer. SourceBytes must also match the declared count, since the loader reports how
            // much it consumed.
            using (var before = new Slice(input.Buffered, parsed.PreviousBytes, digest, cancellation))
            {
                previous = await AnalysisInventoryFormat.LoadExternalIndexedAsync(
                    workspace,
                    io,
                    storageDevices,
                    inputDevice,
                    () => new EmbeddedInput(input, before, "previous"),
                    cancellation).ConfigureAwait(false);
                if (before.Remaining != 0 || previous.SourceBytes != parsed.PreviousBytes)
                    throw Invalid("Previous comparison input has trailing data.");
            }

            using (var now = new Slice(input.Buffered, parsed.CurrentBytes, digest, cancellation))
            {
                current = await AnalysisInventoryFormat.LoadExternalIndexedAsync(
                    workspace,
                    io,
                    storageDevices,
                    inputDevice,
                    () => new EmbeddedInput(input, now, "current"),
                    cancellation).ConfigureAwait(false);
                if (now.Remaining != 0 || current.SourceBytes != parsed.CurrentBytes)
                    throw Invalid("Current comparison input has trailing data.");
            }

            if (previous.InventoryId != parsed.PreviousId || current.InventoryId != parsed.CurrentId)
                throw Invalid("Saved comparison input identity mismatch.");

            // The trailer read and the end-of-stream check share one device step, with
            // verification around them.
            var trailer = await AnalysisIo.Run<byte[]>(io, devices, token =>
            {
                input.Verify();
                var line = Line(input.Buffered, 256, token);
                if (input.Buffered.ReadByte() != -1)
                    throw Invalid("Saved comparison has trailing data.");
                input.Verify();
                return line;
            }, cancellation).ConfigureAwait(false);
            // GetCurrentHash leaves the digest unreset; the comparison equals Read's trailer check
            // apart from the final end-of-stream test, which ran in the previous step.
            await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                using var document = Document(trailer);
                Fields(document.RootElement, "kind", "sha256");
                if (Text(document.RootElement, "kind") != "comparison-trailer" ||
                    Text(document.RootElement, "sha256") != Convert.ToHexStringLower(digest.GetCurrentHash()))
                {
                    throw Invalid("Saved comparison checksum is invalid.");
                }
            }, cancellation).ConfigureAwait(false);

            // All sections must add up to the length recorded when the input opened. Example:
            // header 500, inventories 1,000 and 2,000 and trailer 100 require Length 3,600.
            // checked turns an overflow into an exception.
            if (checked(header.Length + parsed.PreviousBytes + parsed.CurrentBytes + trailer.Length) != input.Length)
                throw Invalid("Saved comparison size changed during import.");

            if ((AnalysisPrivacy.Join([previous.Descriptor.Taint, current.Descriptor.Taint]) & parsed.Taint) != parsed.Taint)
                throw Invalid("Saved comparison privacy declarations disagree with their inputs.");

            ValidateRoots(previous.Descriptor.Roots, current.Descriptor.Roots, parsed.Roots);
            // A nonzero focus is proven by reading its path from the selected indexed inventory;
            // ArgumentOutOfRangeException from that read becomes a format error.
            if (parsed.View.FocusNode != 0)
            {
                await using var focused = await (parsed.View.PreviousFocus ? previous : current)
                    .AcquireAsync(cancellation).ConfigureAwait(false);
                try
                {
                    await focused.ReadPathAsync(parsed.View.FocusNode, cancellation).ConfigureAwait(false);
                }
                catch (ArgumentOutOfRangeException error)
                {
                    throw new InvalidDataException("Saved comparison focus does not belong to its captured input.", error);
                }
            }

            cancellation.ThrowIfCancellationRequested();
            result = new AnalysisSavedIndexedComparison(
                parsed.Id,
                previous,
                current,
                parsed.View,
                parsed.Roots,
                parsed.Label,
                parsed.SavedUtc,
                parsed.Taint,
                BindRootDisplayIds(previous.Descriptor.Roots, parsed.PreviousRootIds),
                BindRootDisplayIds(current.Descriptor.Roots, parsed.CurrentRootIds));
            // Clearing the locals hands both inventories to result, so the cleanup below closes
            // only ones that never reached it.
            current = null;
            previous = null;
        }
        finally
        {
            // Cleanup closes current and previous, either of which may be null, then releases
            // input and then the workspace, each even if an earlier step threw. The catch sees
            // only cleanup errors; it disposes a finished result before rethrowing.
            try
            {
                try
                {
                    await AnalysisIndexedComparison.CloseAsync(new IAsyncDisposable[] { current, previous }).ConfigureAwait(false);
                }
                finally
                {
                    try
                    {
                        if (input is not null)
                            await AnalysisIo.ReleaseScratchAsync(io, devices, input).ConfigureAwait(false);
                    }
                    finally
                    {
                        if (workspace is not null)
                            await AnalysisIo.ReleaseScratchAsync(io, devices, workspace).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                if (result is not null)
                    await result.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // Reservation and semaphore are released whether cleanup succeeded or not.
                AnalysisInventoryFormat.Release(reservation);
                ExternalLoads.Release();
            }
        }
        return result ?? throw Invalid("The comparison did not finish validation.");
    }

    /// <summary>Encode indexed comparison inventories with an explicit device envelope and cancellation token.</summary>
    internal static async Task WriteIndexedAsync(Stream destination, Guid id, AnalysisIndexedGraphReader previous, AnalysisIndexedGraphReader current, AnalysisDatasetDescriptor before, AnalysisDatasetDescriptor now, AnalysisComparisonView view, IReadOnlyDictionary<string, string> structuralRoots, string previousLabel, IReadOnlyDictionary<string, string> previousRootDisplayIds, IReadOnlyDictionary<string, string> currentRootDisplayIds, DeviceIoScheduler io, AnalysisIoDevices devices, CancellationToken cancellation)
    {
        // Indexed counterpart of Write: the same two-pass measure-then-emit scheme, streaming each
        // dataset from its indexed reader through the device scheduler.
        if (!destination.CanWrite || id == Guid.Empty)
            throw new ArgumentException("A writable stream and generated comparison identity are required.");

        AnalysisComparisonView.Validate(view);
        Label(previousLabel);
        // Each reader's header identity must match its descriptor, because roots and taint for the
        // header come from the descriptors.
        if (previous.Header.Identity != before.Identity || current.Header.Identity != now.Identity)
            throw Invalid("The comparison inputs differ from their retained descriptors.");

        var roots = WireRoots(before.Roots, now.Roots, structuralRoots);
        var beforeRoots = RootDisplayIds(before.Roots, previousRootDisplayIds);
        var nowRoots = RootDisplayIds(now.Roots, currentRootDisplayIds);
        var beforeId = Guid.NewGuid();
        var nowId = Guid.NewGuid();

        using var beforeCount = new Counter(cancellation);
        using var nowCount = new Counter(cancellation);
        // First pass over both datasets only counts bytes; the second pass below must reproduce
        // those counts exactly.
        await AnalysisInventoryFormat.WriteDatasetStreamAsync(previous, beforeId, beforeCount, io, devices, cancellation).ConfigureAwait(false);
        await AnalysisInventoryFormat.WriteDatasetStreamAsync(current, nowId, nowCount, io, devices, cancellation).ConfigureAwait(false);
        var taint = AnalysisPrivacy.Join([before.Taint, now.Taint]);
        var header = Header(
            id,
            beforeId,
            nowId,
            beforeCount.Bytes,
            nowCount.Bytes,
            DateTimeOffset.UtcNow,
            previousLabel,
            taint,
            roots,
            view,
            beforeRoots,
            nowRoots);
        // Same overflow-free size bound as Write, with 256 bytes kept for the trailer.
        if (beforeCount.Bytes > MaximumBytes - header.Length - nowCount.Bytes - 256)
            throw Invalid("Saved comparison exceeds the private bundle size limit.");

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var writer = new HashWriter(destination, digest, cancellation);
        writer.Write(header);
        var start = writer.Bytes;
        await AnalysisInventoryFormat.WriteDatasetStreamAsync(previous, beforeId, writer, io, devices, cancellation).ConfigureAwait(false);
        if (writer.Bytes - start != beforeCount.Bytes)
            throw Invalid("The previous captured input changed during encoding.");

        start = writer.Bytes;
        await AnalysisInventoryFormat.WriteDatasetStreamAsync(current, nowId, writer, io, devices, cancellation).ConfigureAwait(false);
        if (writer.Bytes - start != nowCount.Bytes)
            throw Invalid("The current captured input changed during encoding.");

        cancellation.ThrowIfCancellationRequested();
        var trailer = Encode(w =>
        {
            w.WriteString("kind", "comparison-trailer");
            w.WriteString("sha256", Convert.ToHexStringLower(digest.GetHashAndReset()));
        });
        // The trailer bypasses the HashWriter, so it is neither hashed nor counted.
        await destination.WriteAsync(trailer, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the manifest line. Numbers and identities are written as canonical decimal or "D"
    /// strings, matching the strict parsers. Roots are sorted by key with ordinal comparison so
    /// equal mappings encode identically; a null mapping becomes JSON null. Readers match
    /// properties by name through Fields, so property order here carries no meaning.
    /// </summary>
    private static byte[] Header(Guid id, Guid previous, Guid current, long previousBytes, long currentBytes, DateTimeOffset saved, string label, AnalysisTaint taint, ImmutableDictionary<string, string> roots, AnalysisComparisonView view, ImmutableArray<string> previousRootIds, ImmutableArray<string> currentRootIds)
    {
        return Encode(w =>
        {
            w.WriteString("kind", "comparison-manifest");
            w.WriteString("schema", "1");
            w.WriteString("comparison", id.ToString("D"));
            w.WriteString("previous", previous.ToString("D"));
            w.WriteString("current", current.ToString("D"));
            w.WriteString("previousBytes", previousBytes.ToString(CultureInfo.InvariantCulture));
            w.WriteString("currentBytes", currentBytes.ToString(CultureInfo.InvariantCulture));
            w.WriteString("savedUtc", saved.ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("previousLabel", label);
            w.WriteString("taint", ((int)taint).ToString(CultureInfo.InvariantCulture));

            w.WriteStartArray("previousRootIds");
            foreach (var rootId in previousRootIds)
                w.WriteStringValue(rootId);
            w.WriteEndArray();

            w.WriteStartArray("currentRootIds");
            foreach (var rootId in currentRootIds)
                w.WriteStringValue(rootId);
            w.WriteEndArray();

            if (roots is null)
            {
                w.WriteNull("roots");
            }
            else
            {
                w.WriteStartArray("roots");
                foreach (var pair in roots.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    w.WriteStartObject();
                    w.WriteString("previous", pair.Key);
                    w.WriteString("current", pair.Value);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }

            w.WriteStartObject("view");
            w.WriteString("metric", view.Metric.ToString());
            w.WriteString("cohort", view.Cohort.ToString());
            w.WriteString("order", view.Order.ToString());
            w.WriteString("query", view.Query);
            w.WriteBoolean("caseSensitive", view.CaseSensitive);
            w.WriteString("querySide", view.QuerySide.ToString());
            w.WriteBoolean("showUnknown", view.ShowUnknown);
            w.WriteString("chart", view.Chart.ToString());
            w.WriteBoolean("previousChart", view.PreviousChart);
            w.WriteString("chartScope", view.ChartScope);
            w.WriteString("focusNode", view.FocusNode.ToString(CultureInfo.InvariantCulture));
            w.WriteBoolean("previousFocus", view.PreviousFocus);
            w.WriteEndObject();
        });
    }

    /// <summary>
    /// Rebuilds the view from exactly twelve properties and then runs the same
    /// AnalysisComparisonView.Validate the writers run, so a saved view obeys the same rules as a
    /// new one.
    /// </summary>
    private static AnalysisComparisonView ReadView(JsonElement value)
    {
        Fields(
            value,
            "metric",
            "cohort",
            "order",
            "query",
            "caseSensitive",
            "querySide",
            "showUnknown",
            "chart",
            "previousChart",
            "chartScope",
            "focusNode",
            "previousFocus");

        // The focus must be a canonical unsigned decimal; zero is allowed and means no focus.
        var focus = Text(value, "focusNode");
        if (!ulong.TryParse(
                focus,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var focusNode) ||
            focusNode.ToString(CultureInfo.InvariantCulture) != focus)
        {
            throw Invalid("Invalid saved comparison focus.");
        }

        var requested = new AnalysisComparisonView
        {
            Metric = EnumValue<AnalysisMetric>(value, "metric"),
            Cohort = EnumValue<AnalysisComparisonCohort>(value, "cohort"),
            Order = EnumValue<AnalysisComparisonOrder>(value, "order"),
            Query = Text(value, "query"),
            CaseSensitive = Boolean(value, "caseSensitive"),
            QuerySide = EnumValue<AnalysisComparisonSide>(value, "querySide"),
            ShowUnknown = Boolean(value, "showUnknown"),
            Chart = EnumValue<AnalysisComparisonChartMode>(
                value, "chart"),
            PreviousChart = Boolean(value, "previousChart"),
            ChartScope = Text(value, "chartScope"),
            FocusNode = focusNode,
            PreviousFocus = Boolean(value, "previousFocus"),
        };
        AnalysisComparisonView.Validate(requested);
        return requested;
    }

    /// <summary>
    /// Accepts only the exact member name. Enum.TryParse also takes numeric text, but a parsed
    /// number's ToString gives the name instead, so text like "1" fails the round trip. IsDefined
    /// rejects combined or unnamed values.
    /// </summary>
    private static T EnumValue<T>(JsonElement value, string name) where T : struct, Enum
    {
        var text = Text(value, name);
        if (!Enum.TryParse(text, out T parsed) ||
            !Enum.IsDefined(parsed) ||
            parsed.ToString() != text)
        {
            throw Invalid("Unsupported saved comparison enum.");
        }
        return parsed;
    }

    /// <summary>
    /// Only JSON true and false are accepted; a string such as "true" fails.
    /// </summary>
    private static bool Boolean(JsonElement value, string name) =>
        value.GetProperty(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid("Saved comparison field must be Boolean."),
        };

    /// <summary>
    /// Reads the wire form of the root mapping. Null means no mapping; otherwise 1 to 32 objects,
    /// each with exactly previous and current position strings.
    /// </summary>
    private static ImmutableDictionary<string, string> ReadRoots(JsonElement value)
    {
        // A position is canonical decimal from 1 to 32, so "0", "33" and "07" all fail.
        static bool Wire(string text) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var index) &&
            index is > 0 and <= 32 &&
            index.ToString(CultureInfo.InvariantCulture) == text;

        if (value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 32)
            throw Invalid("Invalid saved comparison root pairs.");

        var pairs = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        var targets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in value.EnumerateArray())
        {
            Fields(pair, "previous", "current");
            var previous = Text(pair, "previous");
            var current = Text(pair, "current");
            // TryAdd rejects a repeated previous position and targets rejects a repeated current
            // one. Example: pairs 1 to 2 and 3 to 2 fail on the second.
            if (!Wire(previous) || !Wire(current) || !pairs.TryAdd(previous, current) || !targets.Add(current))
                throw Invalid("Conflicting saved comparison root pairs.");
        }
        return pairs.ToImmutable();
    }

    /// <summary>
    /// With a dictionary, it must hold exactly one entry per root Id: equal counts, and every root
    /// Id present. The result follows root order, which BindRootDisplayIds later relies on when
    /// pairing by index.
    /// </summary>
    private static ImmutableArray<string> RootDisplayIds(
        ImmutableArray<RootBinding> roots,
        IReadOnlyDictionary<string, string> display)
    {
        if (display is not null &&
            (display.Count != roots.Length || roots.Any(root => !display.ContainsKey(root.Id))))
        {
            throw Invalid("Captured root identifiers do not match their input.");
        }
        var ids = roots.Select(root => display is null ? root.Id : display[root.Id]).ToImmutableArray();
        ValidateRootIds(ids);
        return ids;
    }

    /// <summary>
    /// Reads an array of 1 to 32 JSON strings and applies the same rules as RootDisplayIds' output.
    /// </summary>
    private static ImmutableArray<string> ReadRootIds(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 32)
            throw Invalid("Invalid captured root identifiers.");
        var ids = value.EnumerateArray()
            .Select(item =>
            {
                if (item.ValueKind != JsonValueKind.String)
                    throw Invalid("Invalid captured root identifier.");
                return item.GetString();
            })
            .ToImmutableArray();
        ValidateRootIds(ids);
        return ids;
    }

    /// <summary>
    /// Ids need 1 to 32 entries, no ordinal duplicates, each non-empty, WellFormedText, and at most
    /// 256 UTF-8 bytes.
    /// </summary>
    private static void ValidateRootIds(ImmutableArray<string> ids)
    {
        if (ids.Length is < 1 or > 32 ||
            ids.Distinct(StringComparer.Ordinal).Count() != ids.Length ||
            ids.Any(id =>
                string.IsNullOrEmpty(id) ||
                !AnalysisPrivateInventoryStore.WellFormedText(id) ||
                Utf8.GetByteCount(id) > 256))
        {
            throw Invalid("Invalid captured root identifiers.");
        }
    }

    /// <summary>
    /// Pairs roots and display ids by position, so the saved array must list them in the input's
    /// root order; a count mismatch fails.
    /// </summary>
    private static ImmutableDictionary<string, string> BindRootDisplayIds(ImmutableArray<RootBinding> roots, ImmutableArray<string> ids)
    {
        if (roots.Length != ids.Length)
            throw Invalid("Captured root identifier count does not match its input.");
        return roots
            .Select((root, index) => new KeyValuePair<string, string>(root.Id, ids[index]))
            .ToImmutableDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Checks a container without keeping its inventories: the same header, slice, identity,
    /// trailer and taint checks as the loaders, with verify called around each raw read. The
    /// returned digest also absorbs the trailer, so Sha256 covers the whole file, not only the part
    /// the trailer attests.
    /// </summary>
    internal static async Task<ContainerInspection> InspectContainerAsync(Stream source, Action verify, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        await Inspections.WaitAsync(cancellation).ConfigureAwait(false);
        InspectionBuffer owned = null;
        try
        {
            // InspectionBuffer makes the buffered stream a scratch-owned object that the finally
            // releases through the device scheduler.
            owned = new InspectionBuffer(new BufferedStream(new NonClosing(source), 65_536));
            var buffered = owned.Stream;
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var header = await AnalysisIo.Run<byte[]>(io, device, token =>
            {
                verify();
                var line = Line(buffered, HeaderBytes, token);
                verify();
                return line;
            }, cancellation).ConfigureAwait(false);
            var parsed = await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                return ParseHeader(header);
            }, cancellation).ConfigureAwait(false);
            // Header bytes enter the digest after they parse, ahead of both slices.
            digest.AppendData(header);

            AnalysisInventoryFormat.ContainerInspection previous;
            using (var input = new Slice(buffered, parsed.PreviousBytes, digest, cancellation))
            {
                // Each embedded inventory must consume its slice exactly and report the declared
                // byte count.
                previous = await AnalysisInventoryFormat.InspectContainerAsync(input, verify, io, device, cancellation).ConfigureAwait(false);
                if (input.Remaining != 0 || previous.Bytes != parsed.PreviousBytes)
                    throw Invalid("Previous comparison input has trailing data.");
            }

            AnalysisInventoryFormat.ContainerInspection current;
            using (var input = new Slice(buffered, parsed.CurrentBytes, digest, cancellation))
            {
                current = await AnalysisInventoryFormat.InspectContainerAsync(input, verify, io, device, cancellation).ConfigureAwait(false);
                if (input.Remaining != 0 || current.Bytes != parsed.CurrentBytes)
                    throw Invalid("Current comparison input has trailing data.");
            }

            if (previous.Id != parsed.PreviousId || current.Id != parsed.CurrentId)
                throw Invalid("Saved comparison input identity mismatch.");

            // The trailer must be the last line; any further byte fails before the checksum is
            // compared.
            var trailer = await AnalysisIo.Run<byte[]>(io, device, token =>
            {
                verify();
                var line = Line(buffered, 256, token);
                if (buffered.ReadByte() != -1)
                    throw Invalid("Saved comparison has trailing data.");
                verify();
                return line;
            }, cancellation).ConfigureAwait(false);
            await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                using var document = Document(trailer);
                Fields(document.RootElement, "kind", "sha256");
                if (Text(document.RootElement, "kind") != "comparison-trailer" ||
                    Text(document.RootElement, "sha256") != Convert.ToHexStringLower(digest.GetCurrentHash()))
                {
                    throw Invalid("Saved comparison checksum is invalid.");
                }
            }, cancellation).ConfigureAwait(false);

            // Same subset rule as the loaders: every declared flag must appear in the join of the
            // inspected inputs.
            var taint = AnalysisPrivacy.Join([previous.Taint, current.Taint]);
            if ((taint & parsed.Taint) != parsed.Taint)
                throw Invalid("Saved comparison privacy declarations disagree with their inputs.");

            // Appended only after the trailer check used GetCurrentHash, so the final hash spans
            // header, inventories and trailer.
            digest.AppendData(trailer);
            cancellation.ThrowIfCancellationRequested();
            // Bytes is the total of all four sections, computed with checked arithmetic; Taint
            // joins declared and observed flags.
            return new ContainerInspection(
                parsed.Id,
                checked(header.Length + parsed.PreviousBytes + parsed.CurrentBytes + trailer.Length),
                parsed.SavedUtc,
                AnalysisPrivacy.Join([parsed.Taint, taint]),
                Convert.ToHexStringLower(digest.GetHashAndReset()));
        }
        finally
        {
            try
            {
                if (owned is not null)
                    await AnalysisIo.ReleaseScratchAsync(io, device, owned).ConfigureAwait(false);
            }
            finally
            {
                Inspections.Release();
            }
        }
    }

    /// <summary>
    /// Result of InspectContainerAsync: comparison id, total container length, save time, joined
    /// taint, and a lowercase hex SHA-256 of every byte of the container including the trailer.
    /// </summary>
    internal sealed record ContainerInspection(Guid Id, long Bytes, DateTimeOffset SavedUtc, AnalysisTaint Taint, string Sha256);

    /// <summary>
    /// Holds the inspection's BufferedStream as a scratch-owned object so it can be released on a
    /// device worker; disposal reaches only the buffer, because NonClosing sits beneath it.
    /// </summary>
    private sealed class InspectionBuffer(BufferedStream stream) : IAnalysisScratchOwned, IDisposable
    {
        internal BufferedStream Stream => stream;
        public void Dispose() => stream.Dispose();
    }

    /// <summary>
    /// Returns the 1-based position of id among the roots as a decimal string. Single throws if id
    /// is absent or appears more than once, so WireRoots validates the mapping first.
    /// </summary>
    internal static string WireId(ImmutableArray<RootBinding> input, string id) =>
        (input.Select((root, index) => (root, index))
            .Single(entry => entry.root.Id == id).index + 1)
            .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Forwards reads to inner but never passes disposal on, so a BufferedStream stacked on top can
    /// be disposed without closing the caller's stream.
    /// </summary>
    private sealed class NonClosing(Stream inner) : SequentialStream
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns the bounded channel back into a synchronous, forward-only stream for Read. It blocks
    /// the calling thread while waiting for chunks, which is why ReadExternalAsync runs the decoder
    /// on the thread pool.
    /// </summary>
    private sealed class ExternalPipeReader(
        ChannelReader<ReadOnlyMemory<byte>> reader,
        CancellationToken cancellation) : Stream
    {
        /// <summary>
        /// Unconsumed tail of the chunk most recently taken from the channel.
        /// </summary>
        private ReadOnlyMemory<byte> _current;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        /// <summary>
        /// Copies from the current chunk, taking a new one when it is empty. Returns 0 only when
        /// the channel is completed and drained, which the decoder sees as end of stream. Example:
        /// a 100-byte request against a 64 KiB chunk returns 100 bytes and leaves the rest for the
        /// next call.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            cancellation.ThrowIfCancellationRequested();
            if (buffer.IsEmpty)
                return 0;
            // Loops because a chunk can be empty and TryRead can miss after a wake-up; empty
            // chunks are skipped rather than read as end of stream.
            while (_current.IsEmpty)
            {
                if (!reader.WaitToReadAsync(cancellation).AsTask()
                        .GetAwaiter().GetResult())
                    return 0;
                if (reader.TryRead(out var next))
                    _current = next;
            }
            var count = Math.Min(buffer.Length, _current.Length);
            _current.Span[..count].CopyTo(buffer);
            _current = _current[count..];
            return count;
        }

        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException();
        public override void SetLength(long value) =>
            throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Header values after every field check in ParseHeader; Roots holds position strings, and null
    /// means no mapping.
    /// </summary>
    private sealed record ParsedHeader(Guid Id, Guid PreviousId, Guid CurrentId, long PreviousBytes, long CurrentBytes, string Label, DateTimeOffset SavedUtc, AnalysisTaint Taint, AnalysisComparisonView View, ImmutableDictionary<string, string> Roots, ImmutableArray<string> PreviousRootIds, ImmutableArray<string> CurrentRootIds);

    /// <summary>One dereferenced private comparison input whose live stream may be buffered.</summary>
    private sealed class IndexedInput : IAnalysisScratchOwned, IDisposable
    {
        private readonly AnalysisInventoryInput _input;

        /// <summary>
        /// Verifies the input and records its length once, at open; the total-size check in
        /// ReadExternalIndexedAsync compares against this value. If setup fails, the input is
        /// closed on a worker before the exception propagates.
        /// </summary>
        internal IndexedInput(AnalysisInventoryInput input)
        {
            _input = input;
            try
            {
                input.Verify();
                Length = input.Stream.Length;
                // NonClosing lets Dispose release the buffer and the input separately, in that
                // order.
                Buffered = new BufferedStream(new NonClosing(input.Stream), 65_536);
            }
            catch
            {
                AnalysisIo.CloseOnWorker(input);
                throw;
            }
        }

        internal BufferedStream Buffered { get; }
        internal long Length { get; }
        internal string Identity => _input.Identity;
        internal void Verify() => _input.Verify();
        /// <summary>
        /// The buffer is disposed first, and the input is disposed even if that throws.
        /// </summary>
        public void Dispose()
        {
            try { Buffered.Dispose(); }
            finally { _input.Dispose(); }
        }
    }

    /// <summary>A bounded claim that forwards every read through its parent.</summary>
    private sealed class EmbeddedInput(
        IndexedInput parent,
        Slice slice,
        string side) : AnalysisInventoryInput
    {
        /// <summary>
        /// Set by Dispose; once true, Verify and Stream throw ObjectDisposedException.
        /// </summary>
        private bool _disposed;
        internal override Stream Stream
        {
            // The slice is handed out only after the same verification as the parent, so a
            // disposed or failing parent stops the loader.
            get { Verify(); return slice; }
        }

        /// <summary>
        /// Identity extends the parent's with the side, so the two embedded inputs get distinct
        /// identities.
        /// </summary>
        internal override string Identity => parent.Identity + "/embedded-" + side;
        internal override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            parent.Verify();
        }

        /// <summary>
        /// Disposal only marks this view; the parent input and slice belong to
        /// ReadExternalIndexedAsync, which disposes them itself.
        /// </summary>
        public override void Dispose() => _disposed = true;
    }

    /// <summary>
    /// Common base for forward-only helper streams: seeking, Length and Position throw, and Flush
    /// does nothing because none of them buffers.
    /// </summary>
    private abstract class SequentialStream : Stream
    {
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }
    }

    /// <summary>
    /// Write target that stores nothing and only counts bytes, letting the writers learn an
    /// inventory's encoded length before writing the header.
    /// </summary>
    private sealed class Counter(CancellationToken cancellation) : SequentialStream
    {
        internal long Bytes;
        public override bool CanRead => false;
        public override bool CanWrite => true;
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            cancellation.ThrowIfCancellationRequested();
            // The bound is checked before adding, so Bytes never exceeds MaximumBytes; an encoding
            // above 8 GiB fails during measurement.
            if (buffer.Length > MaximumBytes - Bytes)
                throw Invalid("Saved comparison size limit reached.");
            Bytes += buffer.Length;
        }
    }

    /// <summary>
    /// Writes each buffer to the target, then adds it to the digest and the running count, so hash
    /// and count cover only bytes the target accepted.
    /// </summary>
    private sealed class HashWriter(Stream target, IncrementalHash hash, CancellationToken cancellation) : SequentialStream
    {
        internal long Bytes;
        public override bool CanRead => false;
        public override bool CanWrite => true;
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            cancellation.ThrowIfCancellationRequested();
            if (buffer.Length > MaximumBytes - Bytes)
                throw Invalid("Saved comparison size limit reached.");
            // The target write comes first; if it throws, neither the digest nor Bytes includes
            // the buffer.
            target.Write(buffer);
            hash.AppendData(buffer);
            Bytes += buffer.Length;
        }
    }

    /// <summary>Exact, verified checksum stream over one embedded inventory slice.</summary>
    private sealed class Slice(Stream source, long bytes, IncrementalHash hash, CancellationToken cancellation) : SequentialStream
    {
        /// <summary>
        /// Bytes still owed by this slice; readers require zero after decoding, proving the
        /// inventory used its whole declared length.
        /// </summary>
        internal long Remaining = bytes;
        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            cancellation.ThrowIfCancellationRequested();
            // Requests are capped at Remaining so the inventory reader can never consume bytes of
            // the next section. Example: Remaining 10 with a 64 KiB buffer reads at most 10. The
            // int cast is safe because the minimum is at most buffer.Length.
            var requested = (int)Math.Min(buffer.Length, Remaining);
            if (requested == 0)
                return 0;
            var read = source.Read(buffer[..requested]);
            // End of source while bytes are still owed means the container is shorter than its
            // header declared.
            if (read == 0)
                throw Invalid("Saved comparison input is truncated.");
            // Only bytes actually read are hashed, so the digest matches the exact byte sequence
            // Write produced.
            hash.AppendData(buffer[..read]);
            Remaining -= read;
            return read;
        }
    }
}
