/*
 * Checks, serializes and parses per-member 7z metadata: a member type, optional attributes, three
 * optional file times and, for non-directories, an optional coder graph. Decode wraps the bytes in
 * SevenZipMetadataPacket, a little-endian cursor that ArchiveSevenZipGraph.Read advances by ref,
 * so the graph section is consumed from the same position. Encode and ArchiveSevenZipGraph.Write
 * emit fields in exactly the order the readers consume them. Both constructors validate, so
 * decoded objects pass the same checks as directly built ones.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace LanteZo.Core.Archives;

/// <summary>
/// Holds a coder graph in which every coder input is fed either by another coder's single output or
/// by a packed stream, all coders are reachable from FinalOutput, and there are no cycles.
/// </summary>
public sealed class ArchiveSevenZipGraph
{
    public IReadOnlyList<ArchiveSevenZipCoder> Coders { get; }
    public IReadOnlyList<ArchiveSevenZipBinding> Bindings { get; }
    public IReadOnlyList<int> PackedInputs { get; }
    public IReadOnlyList<bool> PackedCrcPresent { get; }
    public int FinalOutput { get; }
    public bool FolderCrcPresent { get; }
    public bool MemberCrcPresent { get; }
    public bool Encrypted => Coders.Any(coder => coder.Method == 0x06F10701UL);
    public ArchiveSevenZipGraph(
        IReadOnlyList<ArchiveSevenZipCoder> coders,
        IReadOnlyList<ArchiveSevenZipBinding> bindings,
        IReadOnlyList<int> packedInputs,
        IReadOnlyList<bool> packedCrcPresent,
        int finalOutput,
        bool folderCrcPresent,
        bool memberCrcPresent)
    {
        ArgumentNullException.ThrowIfNull(coders);
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(packedInputs);
        ArgumentNullException.ThrowIfNull(packedCrcPresent);
        // A graph with n coders needs exactly n-1 bindings; together with the
        // single-unbound-output check below, this ties every non-final output to one input.
        if (coders.Count is < 1 or > 32 || bindings.Count != coders.Count - 1 || packedInputs.Count is < 1 or > 128 ||
            packedInputs.Count != packedCrcPresent.Count || finalOutput < 0 || finalOutput >= coders.Count)
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }

        // The lists are copied before checking, so the stored values are the ones that were
        // validated.
        var copiedCoders = coders.ToArray();
        var copiedBindings = bindings.ToArray();
        var copiedPacked = packedInputs.ToArray();
        if (copiedCoders.Any(static value => value is null) || copiedBindings.Any(static value => value is null))
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }

        // Inputs are numbered globally in coder order, for example coders with 1, 4 and 1 inputs
        // own input ranges 0, 1-4 and 5.
        var inputs = copiedCoders.Sum(static value => value.Inputs);
        // Each input is either bound or packed, so packed count must equal total inputs minus
        // bindings; with 6 inputs and 2 bindings, 4 packed inputs are required.
        if (inputs > 128 || copiedPacked.Length != inputs - copiedBindings.Length)
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }
        // bound maps a global input index to the coder whose output feeds it, or -1 when unbound.
        var bound = Enumerable.Repeat(-1, inputs).ToArray();
        var outputBound = new bool[copiedCoders.Length];
        var packed = new bool[inputs];
        foreach (var binding in copiedBindings)
        {
            // Each input and each coder output may take part in at most one binding.
            if (binding.Input < 0 || binding.Input >= inputs || binding.Output < 0 || binding.Output >= copiedCoders.Length ||
                bound[binding.Input] >= 0 || outputBound[binding.Output])
            {
                throw ArchiveSevenZipMetadata.Invalid();
            }

            bound[binding.Input] = binding.Output;
            outputBound[binding.Output] = true;
        }
        // Exactly one output may stay unbound and it must be finalOutput; with 3 coders and
        // bindings using outputs 0 and 2, finalOutput must be 1.
        if (outputBound[finalOutput] || outputBound.Count(static value => !value) != 1)
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }
        foreach (var input in copiedPacked)
        {
            // A packed input must be in range, not already fed by a binding and not listed twice.
            if (input < 0 || input >= inputs || bound[input] >= 0 || packed[input])
            {
                throw ArchiveSevenZipMetadata.Invalid();
            }

            packed[input] = true;
        }

        if (Enumerable.Range(0, inputs).Any(value => bound[value] < 0 && !packed[value]))
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }
        // Depth-first marks per coder: 0 unvisited, 1 on the current path, 2 finished; any coder
        // left below 2 is unreachable from the final output.
        var state = new byte[copiedCoders.Length];
        VisitOutput(finalOutput);
        if (state.Any(static value => value != 2))
        {
            throw ArchiveSevenZipMetadata.Invalid();
        }
        Coders = new ReadOnlyCollection<ArchiveSevenZipCoder>(copiedCoders);
        Bindings = new ReadOnlyCollection<ArchiveSevenZipBinding>(copiedBindings);
        PackedInputs = new ReadOnlyCollection<int>(copiedPacked);
        PackedCrcPresent = new ReadOnlyCollection<bool>(packedCrcPresent.ToArray());
        FinalOutput = finalOutput;
        FolderCrcPresent = folderCrcPresent;
        MemberCrcPresent = memberCrcPresent;
        void VisitOutput(int index)
        {
            // Reaching a coder still marked 1 means its output feeds its own inputs through a
            // cycle.
            if (state[index] == 1)
            {
                throw ArchiveSevenZipMetadata.Invalid();
            }
            if (state[index] == 2) return;
            state[index] = 1;
            var firstInput = 0;
            // The coder's first global input is the sum of Inputs over all earlier coders.
            for (var earlier = 0; earlier < index; earlier++) firstInput += copiedCoders[earlier].Inputs;
            for (var input = firstInput; input < firstInput + copiedCoders[index].Inputs; input++)
            {
                if (bound[input] >= 0) VisitOutput(bound[input]);
            }
            state[index] = 2;
        }
    }

    internal void Write(BinaryWriter writer)
    {
        // Binding and CRC-flag counts are not written because Read derives them from the coder
        // count and packed count.
        writer.Write(Coders.Count);
        foreach (var coder in Coders)
        {
            writer.Write(coder.Method); writer.Write(coder.Inputs); writer.Write(coder.Properties.Length); writer.Write(coder.Properties);
        }
        foreach (var binding in Bindings) { writer.Write(binding.Input); writer.Write(binding.Output); }
        writer.Write(PackedInputs.Count);
        foreach (var input in PackedInputs) writer.Write(input);
        foreach (var crc in PackedCrcPresent) writer.Write(crc);
        writer.Write(FinalOutput); writer.Write(FolderCrcPresent); writer.Write(MemberCrcPresent);
    }

    internal static ArchiveSevenZipGraph Read(ref SevenZipMetadataPacket reader)
    {
        // Coder count is capped at 32 and packed count at 128 here, matching the constructor
        // limits.
        var coderCount = reader.Count(32);
        if (coderCount == 0) throw ArchiveSevenZipMetadata.Invalid();
        var coders = new ArchiveSevenZipCoder[coderCount];
        for (var i = 0; i < coders.Length; i++)
        {
            var method = reader.ULong();
            // Inputs is read before the properties blob because Write emits it first, even though
            // the constructor takes properties second.
            var inputs = reader.Int();
            coders[i] = new ArchiveSevenZipCoder(method, reader.Blob(64), inputs);
        }
        var bindings = new ArchiveSevenZipBinding[coders.Length - 1];
        for (var i = 0; i < bindings.Length; i++) bindings[i] = new ArchiveSevenZipBinding(reader.Int(), reader.Int());
        var packedCount = reader.Count(128);
        var packed = new int[packedCount];
        for (var i = 0; i < packed.Length; i++) packed[i] = reader.Int();
        var crc = new bool[packedCount];
        for (var i = 0; i < crc.Length; i++) crc[i] = reader.Flag();
        // C# evaluates arguments left to right, so final output and the two CRC flags are read in
        // the order Write emitted them.
        return new ArchiveSevenZipGraph(coders, bindings, packed, crc, reader.Int(), reader.Flag(), reader.Flag());
    }
}

public sealed class ArchiveSevenZipMetadata
{
    public ArchiveMemberType Type { get; }
    public uint? Attributes { get; }
    public ulong? CreatedFileTime { get; }
    public ulong? AccessedFileTime { get; }
    public ulong? ModifiedFileTime { get; }
    public ArchiveSevenZipGraph? Graph { get; }
    public ArchiveSevenZipMetadata(ArchiveMemberType type, uint? attributes = null, ulong? createdFileTime = null,
        ulong? accessedFileTime = null, ulong? modifiedFileTime = null, ArchiveSevenZipGraph? graph = null)
    {
        // The enum value comes straight from decoded bytes, so undefined numbers are rejected
        // here, as are graphs on directories.
        if (!Enum.IsDefined(type) || (type == ArchiveMemberType.Directory && graph is not null)) throw Invalid();
        if (attributes is { } value)
        {
            var directory = type == ArchiveMemberType.Directory;
            // Bit 0x10 must match the directory type and 0x400 must be clear; if 0x8000 is set,
            // bits 28-31 must be zero or match the type, for example 0x41ED8010 gives kind 0x4000,
            // valid only for a directory.
            if ((value & 0x10) != 0 != directory || (value & 0x400) != 0 || ((value & 0x8000) != 0 &&
                    ((value >> 16) & 0xf000) is var kind && kind != 0 && kind != (directory ? 0x4000 : 0x8000)))
            {
                throw Invalid();
            }
        }
        Type = type; Attributes = attributes; CreatedFileTime = createdFileTime; AccessedFileTime = accessedFileTime;
        ModifiedFileTime = modifiedFileTime; Graph = graph;
    }

    public static ArchiveSevenZipMetadata Decode(ReadOnlySpan<byte> data)
    {
        var reader = new SevenZipMetadataPacket(data);
        // Only layout version 1 is accepted.
        if (reader.Short() != 1) throw Invalid();
        var type = (ArchiveMemberType)reader.Int();
        var attributes = reader.Flag() ? reader.UInt() : (uint?)null;
        var created = reader.Time(); var accessed = reader.Time(); var modified = reader.Time();
        var graph = reader.Flag() ? ArchiveSevenZipGraph.Read(ref reader) : null;
        // Trailing bytes after the last field are rejected.
        reader.End();
        return new ArchiveSevenZipMetadata(type, attributes, created, accessed, modified, graph);
    }

    /// <summary>The version 1 image Decode reads: type, then each optional field after its flag, then the graph.</summary>
    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so its output is flushed; MemoryStream.ToArray
        // still works after the stream is closed.
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((ushort)1);
            writer.Write((int)Type);
            writer.Write(Attributes.HasValue);
            if (Attributes is { } attributes) writer.Write(attributes);
            foreach (var time in new[] { CreatedFileTime, AccessedFileTime, ModifiedFileTime })
            {
                writer.Write(time.HasValue);
                if (time is { } value) writer.Write(value);
            }
            writer.Write(Graph is not null);
            Graph?.Write(writer);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One exception type and message is used for every structural failure, so callers cannot tell
    /// which check failed.
    /// </summary>
    internal static ArchiveWriteException Invalid() => new(ArchiveWriteReason.UnsupportedFeature,
        "The complete 7z semantic metadata or coder graph is invalid or unsupported.");
}

public sealed record ArchiveSevenZipPlannedMember(ArchiveManifestMember Expected, int? SourceIndex, int? InputId);

internal ref struct SevenZipMetadataPacket
{
    private ReadOnlySpan<byte> remaining;
    internal SevenZipMetadataPacket(ReadOnlySpan<byte> data)
    {
        // Inputs larger than 1 MiB fail with the budget exception rather than the metadata one.
        if (data.Length > 1048576) throw ArchiveWriteBudget.Limit();
        remaining = data;
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // Every read goes through this bounds check, so truncated data fails with the metadata
        // exception instead of an index error.
        if (count < 0 || count > remaining.Length) throw ArchiveSevenZipMetadata.Invalid();
        var value = remaining[..count]; remaining = remaining[count..]; return value;
    }

    internal ushort Short() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    internal byte Byte() => Take(1)[0];
    internal int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    internal uint UInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    internal ulong ULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    internal long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    /// <summary>
    /// Only bytes 0 and 1 are valid booleans, matching what BinaryWriter writes for bool.
    /// </summary>
    internal bool Flag() => Take(1)[0] switch { 0 => false, 1 => true, _ => throw ArchiveSevenZipMetadata.Invalid() };
    internal ulong? Time() => Flag() ? ULong() : null;
    /// <summary>
    /// A negative length read from a signed int is rejected along with values above the caller's
    /// cap.
    /// </summary>
    internal int Count(int maximum)
    {
        var count = Int();
        if (count < 0 || count > maximum) throw ArchiveSevenZipMetadata.Invalid();
        return count;
    }
    /// <summary>
    /// Blobs are length-prefixed with a 4-byte count, capped by maximum, for example 64 bytes for
    /// coder properties.
    /// </summary>
    internal ReadOnlySpan<byte> Blob(int maximum) => Take(Count(maximum));
    internal void End() { if (!remaining.IsEmpty) throw ArchiveSevenZipMetadata.Invalid(); }
}
