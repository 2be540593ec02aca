/*
 * Encodes a byte stream into LZX compressed data for a CAB folder. Input is cut into 32 KiB
 * frames, the operands after E8 bytes are translated, a match finder supplies candidates, and a
 * greedy, literal-only or price-driven optimal parser turns each frame into literal and match
 * tokens. BeginFolder (called by Encode) must run before EncodeFrame, EncodeUnit and Finish,
 * because it selects the window's preallocated tables and resets two things: the repeat offsets
 * r0–r2, and the previous tree lengths that each block's trees are delta-coded against. EncodeUnit
 * groups frames into a unit, counts its symbols and compares estimated bit costs to decide whether
 * the unit joins the pending block, closes it and starts a new one, or ships as an uncompressed
 * block. Pending units are emitted when the block fills, when such a decision closes them, or when
 * Finish runs. EncodeFrame is a separate one-frame path that keeps the smaller of a verbatim and
 * an uncompressed block.
 */
using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

internal sealed partial class CabLzxEncoder
{
        /// <summary>
        /// Canonical Huffman codeword: Value holds the code right-aligned and Bits its length;
        /// WordWriter.Put rejects a Bits of 0, which Canonical leaves on symbols whose length is 0.
        /// </summary>
        internal readonly record struct Code(uint Value, byte Bits);
        /// <summary>
        /// One pretree operation: Symbol is a pretree symbol (0–16 for deltas, 17–19 for runs), and
        /// Extra is written after its codeword in Bits bits; both default to 0 for plain delta
        /// symbols.
        /// </summary>
        internal readonly record struct TreeOp(int Symbol, int Extra = 0, int Bits = 0);


        /// <summary>
        /// SlotBases must stay declared before OffsetSlots: static field initializers run in text
        /// order, and BuildOffsetSlots reads SlotBases.
        /// </summary>
        private static readonly int[] SlotBases = BuildSlotBases();
        private static readonly byte[] OffsetSlots = BuildOffsetSlots();

        internal const int CacheEntries = 32, HashBits = 18;
        internal const int DefaultLiteralBits = 8, DefaultMatchBits = 10, DefaultLengthBits = 7;
        internal const int CancelEveryCalls = 4096;
        /// <summary>
        /// The stream header always carries E8Size while Translate is called with TranslationSize,
        /// so the two values have to stay equal.
        /// </summary>
        internal const uint E8Size = 12_000_000;
        internal const uint TranslationSize = 12_000_000;
        /// <summary>
        /// With 32,768-byte frames both terms give 36,864: 32,768 + 4,096 and 32,768 × 9 / 8.
        /// EncodeFrame and the per-frame output buffers use it as the hard size limit.
        /// </summary>
        internal const int MaxFramePayload = 36_864;  // Max(frame + 4 KiB, frame * 9 / 8)
        internal const int UnitFrames = 4;
        /// <summary>
        /// Besides being the default number of units per block, BlockUnits (16) is passed as the
        /// code-length limit for the main and length trees and bounds the length loop in Canonical.
        /// </summary>
        internal const int BlockUnits = 16;
        /// <summary>
        /// Match-finder search depth and optimal-parse repricing passes per level; only Best uses
        /// the larger values and the extended parse.
        /// </summary>
        internal const int NormalDepth = 48;
        internal const int BestDepth = 1024;
        internal const int NormalPasses = 2;
        internal const int BestPasses = 4;
        internal const long MaxMemoryBytes = 83_886_080;

        private readonly int unitFrameCount;
        private readonly int blockUnitCount;
        /// <summary>
        /// Code lengths of the previous main and length trees; each new tree is sent as deltas
        /// against them. They are null until BeginFolder points them at the window's buffers.
        /// </summary>
        private byte[]? oldMain;
        private byte[]? oldLengths;
        private CabLzxMatchFinder finder;
        /// <summary>
        /// One main-tree length array per window exponent from 15 to 21, sized 256 literals plus 8
        /// match headers per position slot: 496 entries at exponent 15, up to 656 at 21.
        /// </summary>
        private readonly byte[][] mainByWindow;
        private readonly byte[] unitInput;
        /// <summary>
        /// Fixed 32 KiB copies of the frames staged since the last flush; frameCursor is the next
        /// free one and returns to 0 when a block is flushed or shipped raw.
        /// </summary>
        private readonly byte[][] stagedFrames;
        /// <summary>
        /// Per-unit views of the staged frames and each frame's byte offset inside the unit, filled
        /// by EncodeUnit before parsing.
        /// </summary>
        private readonly ReadOnlyMemory<byte>[] preparedFrames;
        private readonly int[] preparedOffsets;
        private int frameCursor;
        /// <summary>
        /// Token storage for all frames since the last flush; tokenCursor marks the end of used
        /// space, and views handed out by StoreTokens are overwritten once a flush resets it.
        /// </summary>
        private readonly Token[] blockTokens;
        private int tokenCursor;
        /// <summary>
        /// LZX repeated-offset state, carried across frames and blocks within a folder; BeginFolder
        /// starts all three at 1.
        /// </summary>
        private uint r0, r1, r2;
        /// <summary>
        /// Absolute input position of the next frame, used by Translate.
        /// </summary>
        private long frameOffset;
        /// <summary>
        /// Count of frames encoded so far; index 0 decides the stream header, and translation stops
        /// from index 32,768 on.
        /// </summary>
        private int blockIndex;
        /// <summary>
        /// Units waiting to share one compressed block; mergedUnits is scratch for costing the
        /// pending units plus a new one.
        /// </summary>
        private readonly List<EncodedUnit> pendingUnits;
        private readonly List<EncodedUnit> mergedUnits;
        /// <summary>
        /// blockUnits + 1 reusable units; closedUnits receives the pending set while it is being
        /// emitted.
        /// </summary>
        private readonly EncodedUnit[] unitPool;
        private readonly EncodedUnit[] closedUnits;
        /// <summary>
        /// Scratch list of the frames of all units compressed together, filled by Compress.
        /// </summary>
        private readonly UnitFrame[] flatFrames;
        /// <summary>
        /// One fixed output buffer, writer and payload per frame position in a block; frame i of a
        /// block always writes through outputWriters[i].
        /// </summary>
        private readonly byte[][] outputBuffers;
        private readonly WordWriter[] outputWriters;
        private readonly Payload[] outputPayloads;
        /// <summary>
        /// Index of the next free entry in costResults; EncodeUnit resets it, and one unit uses at
        /// most three estimates.
        /// </summary>
        private int costCursor;
        private int activeWindowIndex;
        private bool finished;
        /// <summary>
        /// Per-frame copy of the latest optimal-parse tokens of the current unit, kept so PriceUnit
        /// can count them after the shared tokens buffer is reused.
        /// </summary>
        private readonly Token[][] unitPassTokens;
        private readonly int[] unitPassCounts;

        /// <summary>
        /// 249 entries, one per length-tree symbol for match lengths 9 through 257.
        /// </summary>
        private readonly byte[] reusableLengths = new byte[50 + 199];
        /// <summary>
        /// Scratch output of one frame parse; 32,768 entries allow one token per byte.
        /// </summary>
        private readonly Token[] tokens = new Token[32768];
        private readonly Histogram[] combinedHistograms = new Histogram[7];
        /// <summary>
        /// Three reusable estimates: the pending block, the new unit alone, and both merged.
        /// </summary>
        private readonly Estimate[] costResults = new Estimate[3];
        private readonly byte[][] costNextMainByWindow = new byte[7][];
        private readonly byte[] costNextLengths = new byte[50 + 199];
        private readonly byte[] costAlignedLengths = new byte[8];
        /// <summary>
        /// Counts bits without storing them, so Cost can measure the size of sending the trees by
        /// running SendLengths through it.
        /// </summary>
        private readonly WordWriter costWriter = new(countOnly: true);
        private readonly byte[][] compressedMainLengthsByWindow = new byte[7][];
        private readonly byte[] compressedLengthLengths = new byte[50 + 199];
        private readonly byte[] compressedAlignedLengths = new byte[8];
        private readonly byte[][] compressedNextMainByWindow = new byte[7][];
        private readonly byte[] compressedNextLengths = new byte[50 + 199];
        private readonly Code[][] compressedMainCodesByWindow = new Code[7][];
        private readonly Code[] compressedLengthCodes = new Code[50 + 199];
        private readonly Code[] compressedAlignedCodes = new Code[8];
        /// <summary>
        /// Shortest-path nodes for the optimal parse, one per position in a frame plus one for the
        /// end position.
        /// </summary>
        private readonly ParseStep[] parseSteps = new ParseStep[32768 + 1];
        /// <summary>
        /// Active price tables for the folder's window, chosen by ResetParsePrices from the
        /// per-window arrays below.
        /// </summary>
        private int[]? mainPrices, lengthPrices, matchPrices, priceMainCounts;
        private byte[]? priceMainLengths;
        private readonly int[][] mainPricesByWindow = new int[7][];
        private readonly int[][] matchPricesByWindow = new int[7][];
        private readonly int[] reusableLengthPrices = new int[50 + 199];
        private readonly int[][] priceMainCountsByWindow = new int[7][];
        private readonly int[] priceLengthCounts = new int[50 + 199];
        private readonly byte[][] priceMainLengthsByWindow = new byte[7][];
        private readonly byte[] priceLengthLengths = new byte[50 + 199];
        private CabLzxLevel parseLevel = CabLzxLevel.Normal;
        private CancellationToken parseCancellation;
        private int parseWork;
        private readonly PackageWorkspace packageWorkspace = new();
        /// <summary>
        /// Workspace for pretree operations; BuildTreeOperations fills it for one tree at a time.
        /// </summary>
        private readonly TreeOp[] treeOperations = new TreeOp[1312];
        private readonly int[] treeCounts = new int[20];
        private readonly byte[] treePreLengths = new byte[20];
        private readonly Code[] treePreCodes = new Code[20];

        /// <summary>
        /// Builds the base formatted offset of each of the 50 position slots. Each base is the
        /// previous one plus 2^FooterBits of the previous slot, where FooterBits is 0 for slots 0–3
        /// and otherwise slot/2 − 1, capped at 17. Example: bases 4, 6, 8, 12 and 16 for slots 4–8,
        /// since slots 4 and 5 carry 1 footer bit and slots 6 and 7 carry 2.
        /// </summary>
        private static int[] BuildSlotBases()
        {
            var bases = new int[50];
            for (var i = 1; i < bases.Length; i++)
                bases[i] = bases[i - 1] + (1 << FooterBits(i - 1));

            return bases;
        }

        /// <summary>
        /// Maps an explicit match offset to its position slot through the precomputed table. The
        /// unsigned cast makes negative offsets fail the range check as well, and offset 0 has no
        /// slot.
        /// </summary>
        private static int Slot(int offset)
        {
            if ((uint)offset >= (uint)OffsetSlots.Length || offset == 0) throw new InvalidOperationException("An LZX offset has no position slot.");
            return OffsetSlots[offset];
        }

        /// <summary>
        /// Table of the position slot for each offset below 2,097,152, filled in one forward scan:
        /// the slot advances while the next base is at most offset + 2, the formatted offset.
        /// Example: offset 1 (formatted 3) stays in slot 3, offset 2 (4) lands in slot 4, and
        /// offset 100 (102) lands in slot 13, whose base is 96. Entry 0 is left at 0 and is
        /// rejected by Slot.
        /// </summary>
        private static byte[] BuildOffsetSlots()
        {
            var result = new byte[2_097_152];
            var slot = 3;

            for (var offset = 1; offset < result.Length; offset++)
            {
                while (slot + 1 < SlotBases.Length && SlotBases[slot + 1] <= offset + 2) slot++;

                result[offset] = (byte)slot;
            }

            return result;
        }

        /// <summary>
        /// Preallocates the per-block buffers for the given unit and block sizes. The finder is
        /// built for window exponent 21 and BestDepth; BeginFolder later resets it to the folder's
        /// exponent and depth.
        /// </summary>
        internal CabLzxEncoder(int unitFrames = UnitFrames, int blockUnits = BlockUnits)
        {
            // A block may span at most 2 MiB of input: 4 frames × 16 units × 32,768 bytes is
            // exactly 2,097,152, while 8 × 16 is rejected. Every failure names unitFrames as the
            // parameter, even when blockUnits is the cause.
            if (unitFrames is not (2 or 4 or 8) || blockUnits is < 4 or > 32 ||
                (long)unitFrames * blockUnits * 32_768 > 2L * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(unitFrames));

            unitFrameCount = unitFrames;
            blockUnitCount = blockUnits;
            unitInput = new byte[unitFrames * 32_768];
            stagedFrames = new byte[unitFrames * blockUnits][];
            preparedFrames = new ReadOnlyMemory<byte>[unitFrames];
            preparedOffsets = new int[unitFrames];
            blockTokens = new Token[unitFrames * blockUnits * 32_768];
            pendingUnits = new List<EncodedUnit>(blockUnits);
            mergedUnits = new List<EncodedUnit>(blockUnits + 1);
            unitPool = new EncodedUnit[blockUnits + 1];
            closedUnits = new EncodedUnit[blockUnits];
            flatFrames = new UnitFrame[unitFrames * blockUnits];
            outputBuffers = new byte[unitFrames * blockUnits][];
            outputWriters = new WordWriter[unitFrames * blockUnits];
            outputPayloads = new Payload[unitFrames * blockUnits];
            // Each frame position of a unit gets its own token array, so a multi-frame optimal
            // parse can keep every frame's tokens between passes.
            unitPassTokens = Enumerable.Range(0, unitFrames).Select(_ => new Token[32_768]).ToArray();
            unitPassCounts = new int[unitFrames];
            mainByWindow = new byte[7][];
            for (var exponent = 15; exponent <= 21; exponent++)
            {
                // Position-slot count per window exponent; the main tree then has 256 + 8 × slots
                // symbols.
                var slots = exponent switch { 15 => 30, 16 => 32, 17 => 34, 18 => 36, 19 => 38, 20 => 42, _ => 50 };
                mainByWindow[exponent - 15] = new byte[256 + 8 * slots];
            }
            for (var i = 0; i < stagedFrames.Length; i++) stagedFrames[i] = new byte[32_768];
            // A pending set never holds a full blockUnits when a unit is acquired, so the extra
            // pool entry leaves a free unit.
            for (var i = 0; i < unitPool.Length; i++)
                unitPool[i] = new EncodedUnit(mainByWindow, unitFrames);
            for (var i = 0; i < combinedHistograms.Length; i++)
            {
                combinedHistograms[i] = new Histogram(mainByWindow[i].Length);
                costNextMainByWindow[i] = new byte[mainByWindow[i].Length];
                compressedMainLengthsByWindow[i] = new byte[mainByWindow[i].Length];
                compressedNextMainByWindow[i] = new byte[mainByWindow[i].Length];
                compressedMainCodesByWindow[i] = new Code[mainByWindow[i].Length];
            }
            for (var i = 0; i < costResults.Length; i++) costResults[i] = new Estimate(mainByWindow);
            for (var i = 0; i < outputBuffers.Length; i++)
            {
                outputBuffers[i] = new byte[MaxFramePayload];
                outputWriters[i] = new WordWriter(outputBuffers[i]);
            }
            finder = new CabLzxMatchFinder(21, BestDepth, unitFrames);
            AllocateParsePrices();
        }

        /// <summary>
        /// Checks the token only when the running call count reaches a multiple of 4,096.
        /// </summary>
        private void CheckParseWork()
        {
            if (++parseWork % CancelEveryCalls == 0) parseCancellation.ThrowIfCancellationRequested();
        }
        internal static int Depth(CabLzxLevel level) => level == CabLzxLevel.Best ? BestDepth : NormalDepth;
        internal static int Passes(CabLzxLevel level) => level == CabLzxLevel.Best ? BestPasses : NormalPasses;
        internal static bool Extended(CabLzxLevel level) => level == CabLzxLevel.Best;
        /// <summary>
        /// Selects the parser: Optimal uses the price-driven search, Greedy takes one candidate per
        /// position, and any other value makes ParseTokens emit only literals.
        /// </summary>
        internal CabLzxParse Parse { get; set; }
        // CostSplitCount counts units that shipped as their own block because splitting was
        // estimated to win.
        internal int FrameGuardCount { get; private set; }
        internal int FrameGuardPrefixCount { get; private set; }
        internal int CostSplitCount { get; private set; }

        /// <summary>
        /// Stopwatch timestamp ticks spent finding, parsing, costing and emitting since
        /// BeginFolder, plus optimal-parse counters; none of them affect the output.
        /// </summary>
        internal long FindTicks { get; private set; }
        internal long ParseTicks { get; private set; }
        internal long CostTicks { get; private set; }
        internal long EmitTicks { get; private set; }
        internal long ExpandedPositions { get; private set; }
        internal long RelaxAttempts { get; private set; }
        internal long CandidateVisits { get; private set; }
        internal long FullLengthSteps { get; private set; }

        // ---- block buffering --------------------------------------------------------------

        private static int FooterBits(int slot) => slot < 4 ? 0 : Math.Min(17, slot / 2 - 1);

        /// <summary>
        /// Starts a folder. It selects the window's main-length buffer and the shared length buffer
        /// as the old trees and clears both, then resets prices, the match finder, repeat offsets,
        /// positions, pending units and all counters. It throws for window exponents outside 15–21
        /// or for levels other than Normal and Best.
        /// </summary>
        internal void BeginFolder(int windowExponent, CabLzxLevel level)
        {
            if (windowExponent is < 15 or > 21 || level is not (CabLzxLevel.Normal or CabLzxLevel.Best))
                throw new ArgumentOutOfRangeException(nameof(windowExponent));
            activeWindowIndex = windowExponent - 15;
            // The old trees start as all zeros, so the first block's tree deltas are taken against
            // zero lengths.
            oldMain = mainByWindow[activeWindowIndex];
            oldLengths = reusableLengths;
            System.Array.Clear(oldMain);
            System.Array.Clear(oldLengths);
            ResetParsePrices(windowExponent, level);
            var depth = Depth(level);
            finder.Reset(windowExponent, depth);
            r0 = r1 = r2 = 1u;
            frameOffset = 0;
            blockIndex = 0;
            FrameGuardCount = 0; FrameGuardPrefixCount = 0; CostSplitCount = 0;
            pendingUnits.Clear(); tokenCursor = 0;
            frameCursor = 0;
            finished = false;
            FindTicks = ParseTicks = CostTicks = EmitTicks = 0;
            ExpandedPositions = RelaxAttempts = CandidateVisits = FullLengthSteps = 0;
        }

        /// <summary>
        /// Encodes one frame of up to 32 KiB as a block of its own and returns its bytes. It
        /// translates a copy, runs the finder and parses, then builds both an uncompressed and a
        /// verbatim block and keeps the smaller.
        /// </summary>
        internal byte[] EncodeFrame(ReadOnlySpan<byte> input, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (oldMain is null || oldLengths is null || finder is null || input.Length is < 1 or > 32_768)
                throw new InvalidOperationException("Start an LZX CAB folder before encoding its frames.");

            // Translate rewrites bytes in place, so the caller's input is copied first.
            var frame = input.ToArray();
            Translate(frame, frameOffset, blockIndex, TranslationSize, ct);

            finder.FindFrame(frame, ct);

            // Repeat state at frame start: the parse advances r0–r2, but the compressed block must
            // replay its tokens from this starting state.
            var frameR0 = r0;
            var frameR1 = r1;
            var frameR2 = r2;
            var tokenCount = ParseTokens(frame, finder, ct);

            // The uncompressed block carries the repeat state after the parse, so r0–r2 continue
            // the same way whichever block is kept.
            var raw = RawFrame(frame, blockIndex == 0, r0, r1, r2);
            // CompressedFrame overwrites the old-length arrays it receives with the new trees, so
            // it gets copies. Only when the compressed block is kept do those copies become the
            // delta base for the next frame; if the raw block wins, the next frame's trees are
            // still sent against the lengths from before this frame.
            var oldMainBefore = oldMain.ToArray();
            var oldLengthsBefore = oldLengths.ToArray();
            var compressed = CompressedFrame(frame.Length, blockIndex == 0,
                tokens.AsSpan(0, tokenCount), oldMainBefore, oldLengthsBefore, frameR0, frameR1, frameR2);
            // A tie goes to the uncompressed block, and a compressed block over MaxFramePayload is
            // never used.
            var accepted = compressed.Length < raw.Length && compressed.Length <= MaxFramePayload;
            if (accepted) { oldMain = oldMainBefore; oldLengths = oldLengthsBefore; }

            var output = accepted ? compressed : raw;
            if (output.Length > MaxFramePayload) throw new InvalidOperationException("An LZX frame exceeded its bound.");
            frameOffset += input.Length;
            blockIndex++;
            return output;
        }

        // ---- parser -----------------------------------------------------------------------

        private int ParseTokens(ReadOnlySpan<byte> frame, CabLzxMatchFinder matches, CancellationToken ct)
        {
            // The optimal parser sets its own tokens and repeat state; the loop below serves
            // Greedy and the literal-only mode.
            if (Parse == CabLzxParse.Optimal) return ParseOptimal(frame, matches, ct);

            var count = 0;
            var position = 0;
            while (position < frame.Length)
            {
                // The mask test also passes at count 0, so cancellation is checked before the
                // first token and then every 4,096 tokens.
                if ((count & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();

                var found = matches.MatchesAt(position);
                if (Parse == CabLzxParse.Greedy && !found.IsEmpty)
                {
                    // Greedy takes the last candidate the finder lists for this position. It codes
                    // it as repeat 0, 1 or 2 when its offset equals r0, r1 or r2, and otherwise as
                    // an explicit offset (choice 3). Example: with r0=5, r1=9, r2=1, offset 9
                    // gives choice 1 and then r0=9, r1=5.
                    var candidate = found[^1]; var offset = candidate.Offset;
                    var choice = offset == r0 ? (byte)0 : offset == r1 ? (byte)1 : offset == r2 ? (byte)2 : (byte)3;
                    tokens[count++] = new(0, (ushort)candidate.Length, offset, choice);
                    // The same repeat-state update is used on every path: choices 1 and 2 swap the
                    // used slot into r0, choice 3 shifts the new offset in and drops r2, and
                    // choice 0 changes nothing.
                    if (choice == 1) (r0, r1) = (r1, r0);
                    else if (choice == 2) (r0, r2) = (r2, r0);
                    else if (choice == 3) (r0, r1, r2) = ((uint)offset, r0, r1);
                    position += candidate.Length;
                }
                else tokens[count++] = new(frame[position++], 0, 0, 0);
            }

            return count;
        }

        /// <summary>
        /// Appends the scratch tokens to block storage and returns a view of them; it throws rather
        /// than wrap around when the block's token space is full.
        /// </summary>
        private ReadOnlyMemory<Token> StoreTokens(int count)
        {
            if (count < 0 || count > blockTokens.Length - tokenCursor)
                throw new InvalidOperationException("The LZX token block exceeded its bounded storage.");

            tokens.AsSpan(0, count).CopyTo(blockTokens.AsSpan(tokenCursor, count));
            var result = blockTokens.AsMemory(tokenCursor, count);
            tokenCursor += count;
            return result;
        }

    /// <summary>
    /// Encodes a whole stream of the given length into one folder: BeginFolder, then unit-sized
    /// reads passed to EncodeUnit, then Finish to flush the last pending block. Output reaches the
    /// caller only through writeBlock.
    /// </summary>
    internal void Encode(int windowExponent, CabLzxLevel level, Stream input, long length,
        Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(writeBlock);
        // The upper bound is 65,535 × 32,768 bytes; a stream that cannot be read is also reported
        // as a length error.
        if (length is < 1 or > 2_147_450_880 || !input.CanRead) throw new ArgumentOutOfRangeException(nameof(length));
        BeginFolder(windowExponent, level);

        // Every read except the last fills unitInput completely; ReadExactly throws if the stream
        // ends before length bytes.
        for (long offset = 0; offset < length; offset += unitInput.Length)
        {
            ct.ThrowIfCancellationRequested();
            var read = (int)Math.Min(unitInput.Length, length - offset);
            input.ReadExactly(unitInput.AsSpan(0, read));
            EncodeUnit(unitInput.AsSpan(0, read), writeBlock, ct);
        }

        Finish(writeBlock, ct);
    }

    /// <summary>
    /// LZX E8 preprocessing: the 32-bit little-endian value after each 0xE8 byte is rewritten using
    /// absolute = frameOffset + position. Values in [−absolute, size − absolute) become relative +
    /// absolute, values in [size − absolute, size) become relative − size, and all others are left
    /// alone. Example: at absolute position 1,000, a value of 50 becomes 1,050.
    /// </summary>
    internal static void Translate(Span<byte> frame, long frameOffset, int blockIndex, uint size, CancellationToken ct)
    {
        // Translation applies only to the first 32,768 frames of a folder.
        if (blockIndex >= 32_768) return;

        var steps = 0;
        // The last 10 bytes of a frame are never examined, and after an E8 its 4 value bytes are
        // skipped whether or not they changed.
        for (var position = 0; position < frame.Length - 10; position++)
        {
            if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
            if (frame[position] != 0xE8) continue;
            var literal = frame.Slice(position + 1, 4);
            var relative = BinaryPrimitives.ReadInt32LittleEndian(literal);
            var absolute = frameOffset + position;
            if (relative >= -absolute && relative < size - absolute) BinaryPrimitives.WriteUInt32LittleEndian(literal, (uint)(relative + absolute));
            else if (relative >= size - absolute && relative < size) BinaryPrimitives.WriteUInt32LittleEndian(literal, (uint)(relative - size));
            position += 4;
        }
    }

    /// <summary>
    /// Builds an uncompressed block holding one frame. It writes the optional stream header, block
    /// type 3 with a 24-bit size, a forced pad to a 16-bit boundary, the three repeat offsets as
    /// little-endian 32-bit values, the raw bytes, and a zero byte when the length is odd.
    /// </summary>
    internal static byte[] RawFrame(ReadOnlySpan<byte> frame, bool firstFrame, uint r0 = 1, uint r1 = 1, uint r2 = 1)
    {
        if (frame.Length is < 1 or > 32_768) throw new ArgumentOutOfRangeException(nameof(frame));
        var writer = new WordWriter();
        if (firstFrame)
        {
            writer.Bits(1, 1);      // E8 translation present
            writer.Bits(E8Size >> 16, 16);
            writer.Bits(E8Size & 0xffff, 16);
        }

        writer.Bits(3, 3);          // uncompressed block
        writer.Bits((uint)frame.Length, 24);
        // force makes PadWord emit a word even when the writer is already aligned, so the header
        // always ends with padding before the byte-aligned fields.
        writer.PadWord(force: true);
        writer.U32(r0); writer.U32(r1); writer.U32(r2);
        writer.Plain(frame);
        if ((frame.Length & 1) != 0) writer.Plain([0]);
        return writer.ToArray();
    }

    // ---- compressed blocks ------------------------------------------------------------

    private static byte[] CompressedFrame(int frameLength, bool firstFrame, ReadOnlySpan<Token> tokens,
        byte[] oldMain, byte[] oldLengths, uint r0, uint r1, uint r2)
    {
        // Builds a verbatim block (type 1) for one frame. It fills main and length histograms,
        // builds code lengths limited to 16 bits, sends the three trees as deltas against oldMain
        // and oldLengths (which then hold the new trees), and writes every token's codewords.
        // Example: a length-5 repeat of r0 uses main symbol 256 + 8 × 0 + 3 = 259; a length-20
        // explicit match in slot 5 uses 256 + 40 + 7 = 303, plus length symbol 11.
        var mainHist = new int[oldMain.Length];
        var lengthHist = new int[50 + 199];
        foreach (var token in tokens)
        {
            if (token.Length == 0) mainHist[token.Literal]++;
            else
            {
                var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
                mainHist[256 + 8 * slot + Math.Min(token.Length - 2, 7)]++;
                if (token.Length >= 9) lengthHist[token.Length - 9]++;
            }
        }

        var mainLengths = Lengths(mainHist, BlockUnits);
        var lengthLengths = Lengths(lengthHist, BlockUnits);
        var writer = new WordWriter();
        if (firstFrame)
        {
            writer.Bits(1, 1); writer.Bits(E8Size >> 16, 16); writer.Bits(E8Size & 0xffff, 16);
        }

        writer.Bits(1, 3); writer.Bits((uint)frameLength, 24);
        // The main tree is sent in two runs, the 256 literal lengths first and the match headers
        // after, each delta-coded against the matching part of oldMain.
        SendLengths(writer, oldMain.AsSpan(0, 256), mainLengths.AsSpan(0, 256));
        SendLengths(writer, oldMain.AsSpan(256), mainLengths.AsSpan(256));
        SendLengths(writer, oldLengths, lengthLengths);
        var mainCodes = Canonical(mainLengths);
        var lengthCodes = Canonical(lengthLengths);
        foreach (var token in tokens)
        {
            if (token.Length == 0) writer.Put(mainCodes[token.Literal]);
            else
            {
                var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
                // Each token is replayed against the running repeat state. A repeat choice must
                // name the offset actually held in that slot, and an explicit offset must not
                // equal any of the three; otherwise encoding stops.
                if ((token.Choice == 0 && r0 != token.Offset) || (token.Choice == 1 && r1 != token.Offset) ||
                    (token.Choice == 2 && r2 != token.Offset) || (token.Choice == 3 && (r0 == token.Offset || r1 == token.Offset || r2 == token.Offset)))
                    throw new InvalidOperationException("An LZX token disagrees with its repeat state.");
                writer.Put(mainCodes[256 + 8 * slot + Math.Min(token.Length - 2, 7)]);
                if (token.Length >= 9) writer.Put(lengthCodes[token.Length - 9]);

                if (token.Choice == 1) { (r0, r1) = (r1, r0); }
                else if (token.Choice == 2) { (r0, r2) = (r2, r0); }
                else if (token.Choice == 3)
                {
                    var footer = FooterBits(slot);
                    // The footer is the formatted offset minus the slot base, written in
                    // FooterBits(slot) bits. Example: offset 100 (formatted 102, slot 13, base 96)
                    // writes 6 in 5 bits.
                    writer.Bits((uint)(token.Offset + 2 - SlotBases[slot]), footer);
                    (r0, r1, r2) = ((uint)token.Offset, r0, r1);
                }
            }
        }

        // Pads the last partial 16-bit word; a stream that is already aligned gets no extra word
        // here.
        writer.PadWord();
        return writer.ToArray();
    }

    // ---- header and tree encodings ---------------------------------------------------

    private static void SendLengths(WordWriter writer, Span<byte> old, ReadOnlySpan<byte> @new)
    {
        // Allocating version of the tree sender, used by CompressedFrame; the instance overload
        // does the same work in preallocated buffers with cancellation checks.
        var ops = new List<TreeOp>();
        for (var position = 0; position < @new.Length;)
        {
            var value = @new[position];
            var run = 1;
            while (position + run < @new.Length && @new[position + run] == value) run++;
            // Runs of zero lengths use symbol 18 for 20–51 entries (5 extra bits) and symbol 17
            // for 4–19 entries (4 extra bits); longer runs continue in the next operation.
            // Example: 60 zeros become 18 with extra 31 for 51 entries, then 17 with extra 5 for
            // the remaining 9.
            if (value == 0 && run >= 20) { run = Math.Min(run, 51); ops.Add(new(18, run - 20, 5)); }
            else if (value == 0 && run >= 4) { run = Math.Min(run, 19); ops.Add(new(17, run - 4, 4)); }
            else
            {
                // A run of 4 or more equal non-zero lengths takes 4 or 5 entries as symbol 19 (1
                // extra bit) followed by one delta symbol, computed from the first entry's old
                // length. Shorter runs are sent as one delta per entry.
                if (run >= 4) run = Math.Min(run, 5);
                // The delta is old minus new modulo 17, so it is always 0–16. Example: old 5 to
                // new 3 gives 2; old 0 to new 7 gives 10.
                var difference = (old[position] - value + 17) % 17;
                if (run >= 4) { ops.Add(new(19, run - 4, 1)); ops.Add(new(difference)); }
                else { run = 1; ops.Add(new(difference)); }
            }

            position += run;
        }

        // The new lengths replace old before anything is written, making them the base for the
        // next block's deltas.
        @new.CopyTo(old);
        var preCounts = new int[20];
        foreach (var op in ops) preCounts[op.Symbol]++;
        // Pretree lengths are limited to 15 because each of the 20 is written in 4 bits.
        var preLengths = Lengths(preCounts, 15);
        foreach (var length in preLengths) writer.Bits(length, 4);
        var preCodes = Canonical(preLengths);
        foreach (var op in ops)
        {
            writer.Put(preCodes[op.Symbol]);
            writer.Bits((uint)op.Extra, op.Bits);
        }
    }

    /// <summary>
    /// Allocating wrapper that returns a new code array sized like lengths.
    /// </summary>
    internal static Code[] Canonical(ReadOnlySpan<byte> lengths)
    {
        var result = new Code[lengths.Length];
        Canonical(lengths, result);
        return result;
    }

    /// <summary>
    /// Assigns canonical codes: lengths are visited from 1 to 16, and within a length symbols go in
    /// index order; the running code is shifted left by the increase in length before each
    /// assignment. Example: lengths [2, 1, 2] give symbol 1 code 0 (1 bit), symbol 0 code 10 and
    /// symbol 2 code 11. Zero-length symbols keep an empty code.
    /// </summary>
    private static void Canonical(ReadOnlySpan<byte> lengths, Span<Code> result, CancellationToken ct = default)
    {
        if (result.Length != lengths.Length) throw new ArgumentException("The LZX code workspace has the wrong length.");
        result.Clear();
        uint code = 0;
        int previous = 0, steps = 0;
        for (var bits = 1; bits <= BlockUnits; bits++)
        {
            for (var symbol = 0; symbol < lengths.Length; symbol++)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                if (lengths[symbol] == bits) { code <<= bits - previous; result[symbol] = new(code++, (byte)bits); previous = bits; }
            }
        }
    }

        /// <summary>
        /// Test hook that runs the package-merge builder on arbitrary counts and returns the
        /// resulting lengths.
        /// </summary>
        internal byte[] WorkspaceLengthsForTest(ReadOnlySpan<int> counts, int limit)
        {
            var result = new byte[counts.Length];
            packageWorkspace.Build(counts, limit, result, default);
            return result;
        }

    // ---- streaming parser and block shipping -----------------------------------------

        private EncodedUnit AcquireUnit(int frameCount)
        {
            // Returns the first pooled unit that is not already pending, cleared and sized for
            // this unit's frame count; List.Contains compares these class instances by reference.
            foreach (var unit in unitPool)
                if (!pendingUnits.Contains(unit))
                {
                    unit.Reset(frameCount, activeWindowIndex);
                    return unit;
                }

            throw new InvalidOperationException("The LZX unit block exceeded its bounded storage.");
        }

    /// <summary>
    /// Encodes one unit of up to unitFrames × 32 KiB. It stages and translates the frames, finds
    /// matches, parses tokens and counts symbols, then decides by estimated cost whether to ship
    /// the unit uncompressed, close the pending block first, or add the unit to the pending block.
    /// Units must arrive in stream order, after BeginFolder and before Finish.
    /// </summary>
    internal void EncodeUnit(ReadOnlySpan<byte> input, Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(writeBlock);
        if (finished || oldMain is null || oldLengths is null || finder is null || input.Length < 1 || input.Length > unitFrameCount * 32_768)
            throw new InvalidOperationException("Start an LZX CAB folder before encoding its units.");
        ct.ThrowIfCancellationRequested();
        // Cost hands out at most three estimates per call (pending block, unit alone, merged), so
        // the cursor starts over here.
        costCursor = 0;

        // Frame count rounds up: 40,000 bytes make two frames, of 32,768 and 7,232 bytes.
        var frameCount = (input.Length + 32_768 - 1) / 32_768;
        var tokenStart = tokenCursor;
        if (frameCursor > stagedFrames.Length - frameCount)
            throw new InvalidOperationException("The LZX frame block exceeded its bounded storage.");
        var unit = AcquireUnit(frameCount);
        var frames = unit.Frames;
        var preparedFrames = this.preparedFrames;
        var preparedOffsets = this.preparedOffsets;
        // Frame index of the unit's first frame; the block that starts at frame 0 carries the
        // stream header.
        var firstFrame = blockIndex;

        // Every frame is staged, translated with its absolute offset and given to the finder, in
        // order, before any parsing starts.
        finder.BeginUnit();
        for (var index = 0; index < frameCount; index++)
        {
            ct.ThrowIfCancellationRequested();
            var offset = index * 32_768;
            var count = Math.Min(32_768, input.Length - offset);
            var bytes = stagedFrames[frameCursor++];
            input.Slice(offset, count).CopyTo(bytes);
            var frame = bytes.AsSpan(0, count);
            Translate(frame, frameOffset, blockIndex, TranslationSize, ct);
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            finder.FindUnitFrame(frame, ct);
            FindTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            preparedFrames[index] = bytes.AsMemory(0, count);
            preparedOffsets[index] = offset;
            frameOffset += count; blockIndex++;
        }

        var parseStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // Non-optimal parsing handles frames one at a time and records each frame's starting
        // repeat state; the optimal parser runs its passes over the whole unit.
        if (Parse != CabLzxParse.Optimal)
            for (var index = 0; index < frameCount; index++)
            {
                ct.ThrowIfCancellationRequested();
                finder.SelectFrame(preparedOffsets[index], preparedFrames[index].Length);
                var frameR0 = r0; var frameR1 = r1; var frameR2 = r2;
                var count = ParseTokens(preparedFrames[index].Span, finder, ct);
                frames[index].Set(preparedFrames[index], StoreTokens(count), frameR0, frameR1, frameR2);
            }
        else ParseOptimalUnit(preparedFrames, preparedOffsets, frames, finder, ct);
        ParseTicks += System.Diagnostics.Stopwatch.GetTimestamp() - parseStart;

        // The unit keeps its total length, its first frame index and the repeat state after its
        // last token.
        unit.Set(input.Length, firstFrame, r0, r1, r2);
        CountTokens(frames, unit.Histogram, ct);

        // If the pending block is closed, this unit's trees are delta-coded against the pending
        // block's trees rather than the current old ones. So the unit alone is costed against the
        // trees estimated for the pending block.
        var closedMain = oldMain; var closedLengths = oldLengths;
        Estimate? closedCost = null;
        if (pendingUnits.Count != 0)
        {
            // Combine returns one shared histogram, so the pending block is costed before the
            // merged combination below overwrites it.
            closedCost = MeasuredCost(Combine(pendingUnits, oldMain.Length, ct), closedMain, closedLengths, ct);
            closedMain = closedCost.Main; closedLengths = closedCost.Length;
        }
        var singleCost = MeasuredCost(unit.Histogram, closedMain, closedLengths, ct);

        // Raw wins when the unit's estimated compressed size reaches 8 bits per byte plus 139.
        // Example: a 65,536-byte unit goes raw at 524,427 estimated bits or more. Pending units
        // are flushed first so blocks stay in input order.
        if (singleCost.Bits >= 8L * input.Length + 139)
        {
            FlushPending(writeBlock, ct);
            var emitStart = System.Diagnostics.Stopwatch.GetTimestamp();
            EmitRaw(unit, writeBlock, ct);
            EmitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - emitStart;
            // The raw unit never became pending, so all token and frame storage is free again.
            tokenCursor = 0; frameCursor = 0;
            return;
        }

        // With pending units, one merged block is compared against closing the pending block and
        // starting a new one with this unit; a tie keeps the merge.
        if (pendingUnits.Count != 0)
        {
            mergedUnits.Clear(); mergedUnits.AddRange(pendingUnits); mergedUnits.Add(unit);
            var merged = Combine(mergedUnits, oldMain.Length, ct);
            var mergedCost = MeasuredCost(merged, oldMain, oldLengths, ct);
            if (closedCost!.Bits + singleCost.Bits < mergedCost.Bits)
            {
                CostSplitCount++;
                var count = tokenCursor - tokenStart;
                FlushPending(writeBlock, ct);
                // The flush freed storage from index 0, so this unit's tokens and frame bytes are
                // moved to the front; otherwise the next unit would overwrite them.
                RebaseUnitTokens(unit, tokenStart, count);
                RebaseUnitFrames(unit);
            }
        }

        pendingUnits.Add(unit);
        // A block holds at most blockUnitCount units; reaching that count flushes at once.
        if (pendingUnits.Count == blockUnitCount) FlushPending(writeBlock, ct);
    }

    /// <summary>
    /// Flushes the last pending block and closes the folder; EncodeUnit and a second Finish then
    /// throw until BeginFolder starts a new folder.
    /// </summary>
    internal void Finish(Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(writeBlock);
        if (finished || oldMain is null || oldLengths is null) throw new InvalidOperationException("Finish an active LZX CAB folder once.");
        FlushPending(writeBlock, ct);
        finished = true;
    }

    /// <summary>
    /// Moves the pending units into closedUnits and clears the pending list before emitting them as
    /// one compressed block, then frees all token and frame storage.
    /// </summary>
    private void FlushPending(Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct)
    {
        if (pendingUnits.Count == 0) return;
        var count = pendingUnits.Count;
        for (var i = 0; i < count; i++) closedUnits[i] = pendingUnits[i];
        pendingUnits.Clear();
        var emitStart = System.Diagnostics.Stopwatch.GetTimestamp();
        EmitCompressedGuarded(closedUnits.AsSpan(0, count), writeBlock, ct);
        EmitTicks += System.Diagnostics.Stopwatch.GetTimestamp() - emitStart;
        tokenCursor = 0; frameCursor = 0;
    }

    /// <summary>
    /// Copies count tokens from source to the start of blockTokens, repoints the unit's frames at
    /// consecutive ranges there, and leaves tokenCursor just past them.
    /// </summary>
    private void RebaseUnitTokens(EncodedUnit unit, int source, int count)
    {
        blockTokens.AsSpan(source, count).CopyTo(blockTokens);
        var destination = 0;
        for (var i = 0; i < unit.Frames.Length; i++)
        {
            var frame = unit.Frames[i];
            frame.Tokens = blockTokens.AsMemory(destination, frame.Tokens.Length);
            destination += frame.Tokens.Length;
        }
        tokenCursor = count;
    }

    /// <summary>
    /// Copies each frame's bytes into the next free staged buffer and repoints the frame at it;
    /// this is only correct after a flush has reset frameCursor.
    /// </summary>
    private void RebaseUnitFrames(EncodedUnit unit)
    {
        for (var i = 0; i < unit.Frames.Length; i++)
        {
            var frame = unit.Frames[i];
            var destination = stagedFrames[frameCursor++];
            frame.Bytes.Span.CopyTo(destination);
            frame.Bytes = destination.AsMemory(0, frame.Bytes.Length);
        }
    }

    /// <summary>
    /// Flattens the units' frames into one list and compresses them as a single block, starting
    /// from the first frame's repeat state. The stream header goes in only when the first unit
    /// begins at frame 0. The block's tree lengths come back in nextMain and nextLengths;
    /// fixedHistogram, when given, is used instead of recounting.
    /// </summary>
    private ReadOnlySpan<Payload> Compress(ReadOnlySpan<EncodedUnit> units, byte[] oldMain, byte[] oldLengths,
        CancellationToken ct,
        out byte[] nextMain, out byte[] nextLengths, Histogram? fixedHistogram = null)
    {
        var frameCount = 0;
        var elements = 0;
        foreach (var unit in units) { elements += unit.Length; foreach (var frame in unit.Frames) flatFrames[frameCount++] = frame; }
            var frames = flatFrames.AsSpan(0, frameCount);
            return CompressedUnit(frames, elements, units[0].FirstFrame == 0, oldMain, oldLengths,
                frames[0].R0, frames[0].R1, frames[0].R2, fixedHistogram ?? Combine(units, oldMain.Length, ct), ct, out nextMain, out nextLengths);
    }

    /// <summary>
    /// Adds a unit's symbol uses to its histogram: main symbols for literals and match headers, and
    /// length-tree symbols for lengths of 9 or more. For explicit offsets it also adds the footer
    /// bit total and, where the footer has 3 or more bits, the low 3 bits of the footer value for
    /// the aligned tree.
    /// </summary>
    private static void CountTokens(UnitFrame[] frames, Histogram histogram, CancellationToken ct)
    {
        long footer = 0;
        var count = 0;
        foreach (var frame in frames)
        {
            foreach (var token in frame.Tokens.Span)
            {
                if ((++count & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                if (token.Length == 0) { histogram.Main[token.Literal]++; continue; }
                var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
                histogram.Main[256 + 8 * slot + Math.Min(token.Length - 2, 7)]++;
                if (token.Length >= 9) histogram.Length[token.Length - 9]++;
                if (token.Choice != 3) continue;
                var footerBits = FooterBits(slot); footer += footerBits;
                // Example: offset 100 is slot 13 with 5 footer bits and value 102 − 96 = 6, so
                // Aligned[6] and FooterBits grow by 1 and 5.
                if (footerBits >= 3) histogram.Aligned[(token.Offset + 2 - SlotBases[slot]) & 7]++;
            }
        }

        histogram.FooterBits = footer;
    }

        /// <summary>
        /// Only List-backed collections are accepted, so the span overload can read the list's
        /// backing array directly.
        /// </summary>
        private Histogram Combine(IReadOnlyList<EncodedUnit> units, int mainElements, CancellationToken ct)
        {
            if (units is List<EncodedUnit> list)
                return Combine(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list), mainElements, ct);

            throw new InvalidOperationException("The LZX unit collection is not a bounded list.");
        }

    /// <summary>
    /// Sums unit histograms into the window's shared result, which is cleared first; the returned
    /// object is reused by the next Combine call.
    /// </summary>
    private Histogram Combine(ReadOnlySpan<EncodedUnit> units, int mainElements, CancellationToken ct)
    {
        var result = combinedHistograms[activeWindowIndex];
        if (result.Main.Length != mainElements)
            throw new InvalidOperationException("The LZX histogram disagrees with its window.");
        result.Clear();
        long footer = 0;
        var count = 0;
        foreach (var unit in units)
        {
            for (var i = 0; i < mainElements; i++)
            {
                if ((++count & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                result.Main[i] += unit.Histogram.Main[i];
            }
            for (var i = 0; i < 249; i++)
            {
                if ((++count & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                result.Length[i] += unit.Histogram.Length[i];
            }
            for (var i = 0; i < 8; i++)
            {
                if ((++count & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                result.Aligned[i] += unit.Histogram.Aligned[i];
            }
            footer += unit.Histogram.FooterBits;
        }
        result.FooterBits = footer;
        return result;
    }

        /// <summary>
        /// Estimates a compressed block's size in bits from a histogram without writing the block.
        /// It builds length-limited codes, then adds 3 type bits, 24 size bits, the footer bits,
        /// the codeword bits of every main and length symbol, the aligned-tree saving when it wins,
        /// and the exact bits of sending the trees. The estimate keeps the new trees, which
        /// EncodeUnit can use as the next delta base.
        /// </summary>
        private Estimate Cost(Histogram histogram, byte[] oldMain, byte[] oldLengths, CancellationToken ct)
        {
            // A fourth estimate in one EncodeUnit call would reuse one still in use, so this
            // throws instead.
            if (costCursor == costResults.Length) throw new InvalidOperationException("The LZX cost workspace is too small.");
            var estimate = costResults[costCursor++]; estimate.SelectWindow(activeWindowIndex);
            var main = estimate.Main; var length = estimate.Length; var aligned = costAlignedLengths;
            packageWorkspace.Build(histogram.Main, BlockUnits, main, ct);
            packageWorkspace.Build(histogram.Length, BlockUnits, length, ct);
            packageWorkspace.Build(histogram.Aligned, 7, aligned, ct);
            long fixedAligned = 0;
            // In a verbatim block the low 3 bits of large footers are plain and already counted in
            // FooterBits; an aligned block replaces them with aligned codes and pays 24 bits for
            // the aligned tree. Example: 100 aligned symbols cost 300 plain bits; if their codes
            // total 250 bits, 24 + 250 = 274 saves 26 bits.
            foreach (var count in histogram.Aligned) fixedAligned += 3L * count;
        long variableAligned = 24;
        for (var i = 0; i < 8; i++) variableAligned += (long)histogram.Aligned[i] * aligned[i];
        var alignedBlock = variableAligned < fixedAligned;
        var bits = 3L + 24 + histogram.FooterBits + (alignedBlock ? variableAligned - fixedAligned : 0);
        for (var i = 0; i < main.Length; i++) bits += (long)histogram.Main[i] * main[i];
        for (var i = 0; i < length.Length; i++) bits += (long)histogram.Length[i] * length[i];
        costWriter.Reset();
        // Tree sizes are measured on copies, so the real old trees stay unchanged.
        var nextMain = costNextMainByWindow[activeWindowIndex]; oldMain.CopyTo(nextMain, 0); oldLengths.CopyTo(costNextLengths, 0);
        SendLengths(costWriter, nextMain.AsSpan(0, 256), main.AsSpan(0, 256), ct);
        SendLengths(costWriter, nextMain.AsSpan(256), main.AsSpan(256), ct);
        SendLengths(costWriter, costNextLengths, length, ct);
        // costWriter counted every pretree and delta bit that the three SendLengths calls wrote.
        estimate.Bits = bits + costWriter.BitCount;
        return estimate;
        }

        private Estimate MeasuredCost(Histogram histogram, byte[] oldMain, byte[] oldLengths, CancellationToken ct)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            var estimate = Cost(histogram, oldMain, oldLengths, ct);
            CostTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            return estimate;
        }

    /// <summary>
    /// Ships a unit as one uncompressed block that carries the repeat state after its last token.
    /// </summary>
    private void EmitRaw(EncodedUnit unit, Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct) =>
        Emit(RawUnit(unit.Frames, unit.Length, unit.FirstFrame == 0, unit.EndR0, unit.EndR1, unit.EndR2, ct), unit.Frames, writeBlock, ct);

    /// <summary>
    /// The first frame's payload holds the stream header (only for frame 0), then block type 3 with
    /// the unit's total length, padding and the three repeat offsets before its bytes; later
    /// payloads carry only bytes. The pad byte for an odd total goes after the last frame, and
    /// since every earlier frame is 32,768 bytes, the total's parity is the last frame's.
    /// </summary>
    private ReadOnlySpan<Payload> RawUnit(UnitFrame[] frames, int length, bool firstFrame,
        uint r0, uint r1, uint r2, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var writer = outputWriters[0]; writer.Reset();
        if (firstFrame) WriteStreamHeader(writer);
        writer.Bits(3, 3); writer.Bits((uint)length, 24); writer.PadWord(force: true);
        writer.U32(r0); writer.U32(r1); writer.U32(r2);
        writer.Plain(frames[0].Bytes.Span);
        if (frames.Length == 1 && (length & 1) != 0) writer.Plain([0]);
        outputPayloads[0] = new(writer.ToMemory(), writer.Overflow);
        for (var index = 1; index < frames.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            writer = outputWriters[index]; writer.Reset();
            writer.Plain(frames[index].Bytes.Span);
            if (index == frames.Length - 1 && (length & 1) != 0) writer.Plain([0]);
            outputPayloads[index] = new(writer.ToMemory(), writer.Overflow);
        }

        return outputPayloads.AsSpan(0, frames.Length);
    }

    // Uses an aligned-offset block when its tree and codes cost fewer bits than plain footers.
    private ReadOnlySpan<Payload> CompressedUnit(ReadOnlySpan<UnitFrame> frames, int length, bool firstFrame,
        byte[] oldMain, byte[] oldLengths, uint r0, uint r1, uint r2, Histogram histogram, CancellationToken ct,
        out byte[] nextMain, out byte[] nextLengths)
    {
        ct.ThrowIfCancellationRequested();
        var mainLengths = compressedMainLengthsByWindow[activeWindowIndex];
        var lengthLengths = compressedLengthLengths;
        var alignedLengths = compressedAlignedLengths;
        packageWorkspace.Build(histogram.Main, BlockUnits, mainLengths, ct);
        packageWorkspace.Build(histogram.Length, BlockUnits, lengthLengths, ct);
        packageWorkspace.Build(histogram.Aligned, 7, alignedLengths, ct);
        // Same aligned-versus-verbatim test as in Cost: aligned codes plus 24 bits of aligned tree
        // must beat 3 plain bits per aligned symbol.
        var fixedCost = 0; foreach (var count in histogram.Aligned) fixedCost += 3 * count;
        var alignedCost = 24; for (var i = 0; i < histogram.Aligned.Length; i++) alignedCost += histogram.Aligned[i] * alignedLengths[i];
        var alignedBlock = alignedCost < fixedCost;
        // The next-tree buffers alternate: if oldMain is the window buffer the spare receives the
        // new trees, otherwise the window buffer does. Copying old into next therefore never
        // targets the array being read, and the caller gets the new base through the out
        // parameters.
        nextMain = ReferenceEquals(oldMain, mainByWindow[activeWindowIndex]) ? compressedNextMainByWindow[activeWindowIndex] : mainByWindow[activeWindowIndex];
        nextLengths = ReferenceEquals(oldLengths, reusableLengths) ? compressedNextLengths : reusableLengths;
        oldMain.CopyTo(nextMain, 0); oldLengths.CopyTo(nextLengths, 0);
        var mainCodes = compressedMainCodesByWindow[activeWindowIndex];
        var lengthCodes = compressedLengthCodes;
        var alignedCodes = compressedAlignedCodes;
        Canonical(mainLengths, mainCodes, ct);
        Canonical(lengthLengths, lengthCodes, ct);
        Canonical(alignedLengths, alignedCodes, ct);
        var steps = 0;
        for (var frameIndex = 0; frameIndex < frames.Length; frameIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var writer = outputWriters[frameIndex]; writer.Reset();
            if (frameIndex == 0)
            {
                if (firstFrame) WriteStreamHeader(writer);
                // Only frame 0's payload gets the block header and trees. Type 2 marks an
                // aligned-offset block, in which the 8 aligned lengths follow in 3 bits each.
                writer.Bits(alignedBlock ? 2u : 1, 3); writer.Bits((uint)length, 24);
                if (alignedBlock) foreach (var length3 in alignedLengths) writer.Bits(length3, 3);
                SendLengths(writer, nextMain.AsSpan(0, 256), mainLengths.AsSpan(0, 256), ct);
                SendLengths(writer, nextMain.AsSpan(256), mainLengths.AsSpan(256), ct);
                SendLengths(writer, nextLengths, lengthLengths, ct);
            }

            // Each frame must start with the repeat state recorded when it was parsed, which holds
            // only if frames are compressed in parse order from the unit's start state.
            if (r0 != frames[frameIndex].R0 || r1 != frames[frameIndex].R1 || r2 != frames[frameIndex].R2)
                throw new InvalidOperationException("An LZX frame disagrees with its repeat state.");
            foreach (var token in frames[frameIndex].Tokens.Span)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                if (token.Length == 0) { writer.Put(mainCodes[token.Literal]); continue; }
                var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
                if ((token.Choice == 0 && r0 != token.Offset) || (token.Choice == 1 && r1 != token.Offset) ||
                    (token.Choice == 2 && r2 != token.Offset) || (token.Choice == 3 && (r0 == token.Offset || r1 == token.Offset || r2 == token.Offset)))
                    throw new InvalidOperationException("An LZX token disagrees with its repeat state.");
                writer.Put(mainCodes[256 + 8 * slot + Math.Min(token.Length - 2, 7)]);
                if (token.Length >= 9) writer.Put(lengthCodes[token.Length - 9]);
                if (token.Choice == 1) { (r0, r1) = (r1, r0); }
                else if (token.Choice == 2) { (r0, r2) = (r2, r0); }
                else if (token.Choice == 3)
                {
                    var format = token.Offset + 2 - SlotBases[slot];
                    var footer = FooterBits(slot);
                    // In an aligned block, a footer of 3 or more bits is split: the high bits go
                    // plain and the low 3 bits as an aligned code. Example: value 6 with 5 footer
                    // bits writes 0 in 2 bits, then the aligned code for 6.
                    if (alignedBlock && footer >= 3) { writer.Bits((uint)(format >> 3), footer - 3); writer.Put(alignedCodes[format & 7]); }
                    else writer.Bits((uint)format, footer);
                    (r0, r1, r2) = ((uint)token.Offset, r0, r1);
                }
            }

            // Every frame's payload ends on a 16-bit boundary; Overflow marks a frame that did not
            // fit its buffer.
            writer.PadWord();
            outputPayloads[frameIndex] = new(writer.ToMemory(), writer.Overflow);
        }

        return outputPayloads.AsSpan(0, frames.Length);
    }
    /// <summary>
    /// Stream header: a 1 bit for E8 translation, then the 32-bit translation size as high and low
    /// 16-bit halves.
    /// </summary>
    private static void WriteStreamHeader(WordWriter writer) { writer.Bits(1, 1); writer.Bits(E8Size >> 16, 16); writer.Bits(E8Size & 0xFFFF, 16); }

    /// <summary>
    /// A parsed token: Length 0 means a literal held in Literal; otherwise it is a match of Length
    /// bytes at Offset, where Choice 0–2 names the repeat slot used and 3 means an explicit offset.
    /// </summary>
    private readonly struct Token
    {
        internal readonly int Offset;
        internal readonly ushort Length;
        internal readonly byte Literal, Choice;
        internal Token(byte literal, ushort length, int offset, byte choice)
        {
            Offset = offset; Length = length; Literal = literal; Choice = choice;
        }
    }



    /// <summary>
    /// Symbol counts for one block or unit: Main is sized for the window's main tree, Length covers
    /// the 249 length symbols, Aligned the 8 low-footer values, and FooterBits totals the
    /// explicit-offset footer bits.
    /// </summary>
    private sealed class Histogram(int mainElements)
    {
        internal readonly int[] Main = new int[mainElements], Length = new int[249], Aligned = new int[8];
        internal long FooterBits;
        internal void Clear() { Array.Clear(Main); Array.Clear(Length); Array.Clear(Aligned); FooterBits = 0; }
    }

    /// <summary>
    /// Cost result: the estimated block bits and the code lengths assumed; SelectWindow must run
    /// before Main is filled, since each window has its own array.
    /// </summary>
    private sealed class Estimate
    {
        private readonly byte[][] mainByWindow;
        internal byte[] Main { get; private set; }
        internal readonly byte[] Length = new byte[249];
        internal long Bits;
        internal Estimate(byte[][] mainShapes)
        {
            mainByWindow = new byte[mainShapes.Length][];
            for (var i = 0; i < mainShapes.Length; i++) mainByWindow[i] = new byte[mainShapes[i].Length];
            Main = mainByWindow[^1];
        }
        internal void SelectWindow(int index) => Main = mainByWindow[index];
    }
    /// <summary>
    /// Huffman tree node: a leaf carries a symbol, and an internal node has Symbol −1 and two
    /// children.
    /// </summary>
    private sealed class CodeNode
    {
        internal CodeNode(long weight, int symbol) { Weight = weight; Symbol = symbol; }
        internal CodeNode(long weight, CodeNode left, CodeNode right) { Weight = weight; Symbol = -1; Left = left; Right = right; }
        internal long Weight { get; }
        internal int Symbol { get; }
        internal CodeNode? Left { get; }
        internal CodeNode? Right { get; }
    }
    /// <summary>
    /// A frame's output bytes; Length reports one past MaxFramePayload for an overflowed frame, so
    /// any size check against the bound fails.
    /// </summary>
    private readonly record struct Payload(ReadOnlyMemory<byte> Bytes, bool Overflow)
    {
        internal int Length => Overflow ? MaxFramePayload + 1 : Bytes.Length;
    }

    /// <summary>
    /// Writes bits most significant first into 16-bit words stored little-endian, the LZX bitstream
    /// layout. It targets a growable stream, a fixed buffer that keeps counting past its end, or,
    /// in count-only mode, just BitCount.
    /// </summary>
    private sealed class WordWriter
    {
        private readonly MemoryStream? stream;
        private readonly byte[]? fixedBuffer;
        private readonly bool countOnly;
        /// <summary>
        /// BitCount changes only in count-only mode; position counts bytes written to the fixed
        /// buffer, including ones that did not fit.
        /// </summary>
        private ushort word; private int filled; private int position; internal long BitCount { get; private set; }
        internal bool Overflow => fixedBuffer is not null && position > fixedBuffer.Length;
        internal WordWriter(bool countOnly = false) { this.countOnly = countOnly; if (!countOnly) stream = new(); }
        internal WordWriter(byte[] buffer) { fixedBuffer = buffer; }
        internal void Reset() { word = 0; filled = 0; position = 0; BitCount = 0; stream?.SetLength(0); }

        /// <summary>
        /// Count 0 writes nothing, which covers 0-bit footers and tree operations without extra
        /// bits. Example: Bits(5, 3) on an empty word sets its top bits to 101, giving 0xA000.
        /// </summary>
        internal void Bits(uint value, int count)
        {
            if (count is < 0 or > 32) throw new ArgumentOutOfRangeException(nameof(count));
            if (countOnly) { BitCount += count; return; }
            for (var bit = count - 1; bit >= 0; bit--)
            {
                word |= (ushort)(((value >> bit) & 1) << (15 - filled));
                if (++filled == 16) Flush();
            }
        }

        internal void Put(Code code)
        {
            if (code.Bits == 0) throw new InvalidOperationException("The LZX code is absent.");
            Bits(code.Value, code.Bits);
        }

        /// <summary>
        /// Without force only a partly filled word is flushed; with force an aligned writer also
        /// emits a zero word.
        /// </summary>
        internal void PadWord(bool force = false)
        {
            if (filled != 0 || force) Flush();
        }

        internal void U32(uint value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            Plain(bytes);
        }

        /// <summary>
        /// Byte data can only follow a completed word, and count-only writers accept none.
        /// </summary>
        internal void Plain(ReadOnlySpan<byte> bytes)
        {
            if (filled != 0 || countOnly) throw new InvalidOperationException("Bitstream data is not aligned.");
            WriteBytes(bytes);
        }

        internal byte[] ToArray()
        {
            if (filled != 0 || stream is null) throw new InvalidOperationException("The LZX frame was not aligned.");
            return stream.ToArray();
        }

        internal ReadOnlyMemory<byte> ToMemory()
        {
            if (filled != 0 || fixedBuffer is null) throw new InvalidOperationException("The LZX frame was not aligned.");
            return fixedBuffer.AsMemory(0, Math.Min(position, fixedBuffer.Length));
        }

        private void Flush()
        {
            Span<byte> bytes = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, word);
            WriteBytes(bytes);
            word = 0;
            filled = 0;
        }

        private void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            if (fixedBuffer is null) stream!.Write(bytes);
            else
            {
                // Keep counting past the end so Overflow reports frames larger than the buffer.
                var writable = Math.Max(0, Math.Min(bytes.Length, fixedBuffer.Length - position));
                if (writable != 0) bytes[..writable].CopyTo(fixedBuffer.AsSpan(position));
                position += bytes.Length;
            }
        }
    }
    /// <summary>
    /// Builds length-limited Huffman code lengths with the package-merge method in fixed arrays,
    /// for up to 656 symbols, the size of the largest main tree.
    /// </summary>
    private sealed class PackageWorkspace
    {
        private readonly PackageLeaf[] leaves = new PackageLeaf[656];
        private readonly PackageNode[] nodes = new PackageNode[10496];
        private readonly int[] firstLevel = new int[1312];
        private readonly int[] secondLevel = new int[1312];
        private readonly int[] stack = new int[1344];
        private const int MaxSymbols = 656;

        /// <summary>
        /// Sorts the used symbols by weight and builds limit − 1 levels, each merging the leaves
        /// with pairs packaged from the previous level. It then takes the cheapest 2n − 2 items of
        /// the last level, and each symbol's length is the number of times it appears beneath them;
        /// the final loop checks that no length exceeds limit.
        /// </summary>
        internal void Build(ReadOnlySpan<int> counts, int limit, Span<byte> output, CancellationToken ct)
        {
            // Needs 2 to 656 symbols, a limit of 1–16, and at least as many codes of that length
            // as symbols (2^limit ≥ count).
            if (counts.Length is < 2 or > MaxSymbols || output.Length != counts.Length || limit is < 1 or > 16 ||
                counts.Length > 1 << limit)
                throw new ArgumentOutOfRangeException(nameof(limit));

            output.Clear();
            var leafCount = 0;
            var steps = 0;
            for (var symbol = 0; symbol < counts.Length; symbol++)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                var count = counts[symbol];
                if (count < 0) throw new ArgumentOutOfRangeException(nameof(counts));
                if (count != 0) leaves[leafCount++] = new(count, symbol);
            }

            // With zero or one used symbol, two symbols get length 1 so that a complete code
            // exists: a lone symbol 5 pairs with symbol 0, and an empty histogram uses symbols 0
            // and 1.
            if (leafCount <= 1)
            {
                var symbol = leafCount == 0 ? 0 : leaves[0].Symbol;
                output[symbol] = 1;
                output[symbol == 0 ? 1 : 0] = 1;
                return;
            }

            // Leaves fill nodes 0..leafCount−1 in ascending weight order, so a leaf's index is
            // also its node index in the merge below.
            SortLeaves(leaves, leafCount, ct, ref steps);
            var nodeCount = leafCount;
            var previousLength = leafCount;
            var levelA = firstLevel;
            var levelB = secondLevel;
            for (var i = 0; i < leafCount; i++) { nodes[i] = new(leaves[i].Weight, leaves[i].Symbol, -1, -1); levelA[i] = i; }

            // Example with weights 1, 1, 2 and limit 2: one level packages the first pair into
            // weight 2 and merges to a, b, c, package. The 4 chosen items give a and b length 2
            // and c length 1.
            for (var level = 1; level < limit; level++)
            {
                ct.ThrowIfCancellationRequested();
                var packages = previousLength / 2;
                var packageStart = nodeCount;
                if (nodeCount > nodes.Length - packages) throw new InvalidOperationException("The LZX package workspace is too small.");
                for (var i = 0; i < packages; i++)
                {
                    if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                    var left = levelA[2 * i]; var right = levelA[2 * i + 1];
                    nodes[nodeCount++] = new(checked(nodes[left].Weight + nodes[right].Weight), -1, left, right);
                }

                int leafIndex = 0, packageIndex = 0;
                for (var i = 0; i < leafCount + packages; i++)
                {
                    if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                    // Merges leaves and packages by weight, taking the leaf on ties.
                    levelB[i] = leafIndex < leafCount && (packageIndex == packages ||
                        nodes[leafIndex].Weight <= nodes[packageStart + packageIndex].Weight)
                            ? leafIndex++ : packageStart + packageIndex++;
                }

                previousLength = leafCount + packages;
                (levelA, levelB) = (levelB, levelA);
            }

            var stackLength = 0;
            // 2n − 2 items are taken from the final level, and the stack then walks every package
            // down to its leaves.
            for (var i = 0; i < 2 * leafCount - 2; i++) stack[stackLength++] = levelA[i];
            while (stackLength != 0)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                var node = nodes[stack[--stackLength]];
                if (node.Symbol >= 0) output[node.Symbol]++;
                else
                {
                    if (stackLength > stack.Length - 2) throw new InvalidOperationException("The LZX package stack is too small.");
                    stack[stackLength++] = node.Left;
                    stack[stackLength++] = node.Right;
                }
            }

            foreach (var size in output)
                if (size > limit) throw new InvalidOperationException("The LZX code exceeds its length limit.");
        }

        /// <summary>
        /// Heap sort into ascending weight, with ties broken by symbol index, so the result does
        /// not depend on input order.
        /// </summary>
        private static void SortLeaves(PackageLeaf[] values, int count, CancellationToken ct, ref int work)
        {
            for (var root = count / 2 - 1; root >= 0; root--) SiftDown(values, root, count, ct, ref work);
            for (var end = count - 1; end > 0; end--)
            {
                (values[0], values[end]) = (values[end], values[0]);
                SiftDown(values, 0, end, ct, ref work);
            }
        }

        private static void SiftDown(PackageLeaf[] values, int root, int count, CancellationToken ct, ref int work)
        {
            while (2 * root + 1 < count)
            {
                if ((++work & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                var child = 2 * root + 1;
                if (child + 1 < count && Compare(values[child], values[child + 1]) < 0) child++;
                if (Compare(values[root], values[child]) >= 0) break;
                (values[root], values[child]) = (values[child], values[root]);
                root = child;
            }
        }

        private static int Compare(PackageLeaf a, PackageLeaf b) => a.Weight == b.Weight ? a.Symbol.CompareTo(b.Symbol) : a.Weight.CompareTo(b.Weight);

        private readonly record struct PackageLeaf(int Weight, int Symbol);

        private readonly record struct PackageNode(long Weight, int Symbol, int Left, int Right);
    }
    /// <summary>
    /// One frame of a unit: its bytes, its token view and the repeat state before its first token.
    /// </summary>
    private sealed class UnitFrame
    {
        internal ReadOnlyMemory<byte> Bytes;
        internal ReadOnlyMemory<Token> Tokens;
        internal uint R0, R1, R2;
        internal void Set(ReadOnlyMemory<byte> bytes, ReadOnlyMemory<Token> tokens, uint r0, uint r1, uint r2)
        {
            Bytes = bytes; Tokens = tokens; R0 = r0; R1 = r1; R2 = r2;
        }
    }
    /// <summary>
    /// A reusable unit. frameVariants holds prefix arrays over one shared set of frames, one per
    /// possible frame count, so Frames.Length equals the unit's frame count; there is one histogram
    /// per window.
    /// </summary>
    private sealed class EncodedUnit
    {
        private readonly UnitFrame[][] frameVariants;
        private readonly Histogram[] histograms;
        internal int Length, FirstFrame;
        internal uint EndR0, EndR1, EndR2;
        internal UnitFrame[] Frames { get; private set; }
        internal Histogram Histogram { get; private set; }
        internal EncodedUnit(byte[][] mainByWindow, int unitFrames)
        {
            var frames = new UnitFrame[unitFrames];
            for (var i = 0; i < frames.Length; i++) frames[i] = new UnitFrame();
            frameVariants = new UnitFrame[unitFrames][];
            for (var i = 1; i <= unitFrames; i++) frameVariants[i - 1] = frames.AsSpan(0, i).ToArray();
            Frames = frameVariants[^1];
            histograms = new Histogram[mainByWindow.Length];
            for (var i = 0; i < histograms.Length; i++) histograms[i] = new(mainByWindow[i].Length);
            Histogram = histograms[^1];
        }

        /// <summary>
        /// Must run before the unit is filled: it picks the frame prefix and clears the histogram
        /// of the active window.
        /// </summary>
        internal void Reset(int frameCount, int windowIndex)
        {
            Frames = frameVariants[frameCount - 1];
            Histogram = histograms[windowIndex]; Histogram.Clear();
        }

        internal void Set(int length, int firstFrame, uint r0, uint r1, uint r2)
        {
            Length = length; FirstFrame = firstFrame; EndR0 = r0; EndR1 = r1; EndR2 = r2;
        }
    }
    /// <summary>
    /// One node of the optimal parse: the cheapest cost found to this position, the position it
    /// came from, the step kind with its offset, lengths and choice, and the repeat state passed in
    /// with the step.
    /// </summary>
    private struct ParseStep
    {
        internal int Cost;
        internal int Previous;
        internal int Offset;
        internal ushort Length1;
        internal ushort Length2;
        internal uint R0, R1, R2;
        internal byte Choice;
        internal ParseStepKind Kind;
    }
    private enum ParseStepKind : byte { Literal, Match, MatchLiteralMatch, LiteralMatch }

    /// <summary>
    /// Combined price of header, footer and length for a slot and a length of 2–257, laid out as
    /// 258 entries per slot.
    /// </summary>
    private int MatchPriceSlot(int length, int slot) => matchPrices![slot * 258 + length];
    /// <summary>
    /// Sizes the price arrays per window: one main price per symbol, and 258 match prices for each
    /// of the (symbols − 256) / 8 position slots.
    /// </summary>
    private void AllocateParsePrices()
    {
        for (var i = 0; i < mainByWindow.Length; i++)
        {
            var elements = mainByWindow[i].Length;
            mainPricesByWindow[i] = new int[elements];
            matchPricesByWindow[i] = new int[(elements - 256) / 8 * 258];
            priceMainCountsByWindow[i] = new int[elements];
            priceMainLengthsByWindow[i] = new byte[elements];
        }
    }

    /// <summary>
    /// Points the price tables at the folder's window and seeds starting prices: 8 bits per
    /// literal, DefaultMatchBits per match header and DefaultLengthBits per length symbol, used
    /// until the first repricing.
    /// </summary>
    private void ResetParsePrices(int windowExponent, CabLzxLevel level)
    {
        parseLevel = level;
        mainPrices = mainPricesByWindow[windowExponent - 15];
        lengthPrices = reusableLengthPrices;
        matchPrices = matchPricesByWindow[windowExponent - 15];
        priceMainCounts = priceMainCountsByWindow[windowExponent - 15];
        priceMainLengths = priceMainLengthsByWindow[windowExponent - 15];

        var mainElements = mainPrices.Length;
        Array.Fill(mainPrices, 8, 0, 256);
        Array.Fill(mainPrices, DefaultMatchBits, 256, mainElements - 256);
        Array.Fill(lengthPrices, DefaultLengthBits);
    }

    /// <summary>
    /// Optimal parse of one frame over Passes(level) rounds. Each round prices matches from the
    /// current symbol prices, parses from the frame's starting repeat state, and reprices from the
    /// tokens it produced; the last round's tokens and r0–r2 are kept.
    /// </summary>
    private int ParseOptimal(ReadOnlySpan<byte> frame, CabLzxMatchFinder matches, CancellationToken ct)
    {
        var tokenCount = 0;
        var frameR0 = r0; var frameR1 = r1; var frameR2 = r2;
        var passes = Passes(parseLevel);
        for (var pass = 0; pass < passes; pass++)
        {
            BuildMatchPrices(ct);
            (tokenCount, r0, r1, r2) = ParseOptimalPass(frame, matches, frameR0, frameR1, frameR2,
                Extended(parseLevel), ct);
            PriceTokens(tokens.AsSpan(0, tokenCount), ct);
        }
        return tokenCount;
    }

    /// <summary>
    /// Optimal parse of a whole unit: each pass parses the frames in order, chaining repeat state
    /// from frame to frame, then reprices from all frames' tokens together. Every pass restarts
    /// from the unit's start state, only the last pass stores tokens and sets the frames, and r0–r2
    /// end as that pass's final state.
    /// </summary>
    private void ParseOptimalUnit(ReadOnlyMemory<byte>[] bytes, int[] offsets, UnitFrame[] frames,
        CabLzxMatchFinder matches, CancellationToken ct)
    {
        var unitR0 = r0; var unitR1 = r1; var unitR2 = r2;
        var frameCount = frames.Length;
        var passes = Passes(parseLevel);

        for (var pass = 0; pass < passes; pass++)
        {
            var before = (r0: unitR0, r1: unitR1, r2: unitR2);
            BuildMatchPrices(ct);
            for (var index = 0; index < frameCount; index++)
            {
                ct.ThrowIfCancellationRequested();
                matches.SelectFrame(offsets[index], bytes[index].Length);
                var frameR0 = before.r0; var frameR1 = before.r1; var frameR2 = before.r2;
                var extended = Extended(parseLevel);
                var (count, endR0, endR1, endR2) = ParseOptimalPass(bytes[index].Span, matches, frameR0, frameR1, frameR2, extended, ct);
                before = (endR0, endR1, endR2);
                // The shared tokens buffer is reused by the next frame, so this pass's tokens are
                // copied out for PriceUnit.
                tokens.AsSpan(0, count).CopyTo(unitPassTokens[index]);
                unitPassCounts[index] = count;
                if (pass == passes - 1)
                    frames[index].Set(bytes[index], StoreTokens(count), frameR0, frameR1, frameR2);
            }

            PriceUnit(frameCount, ct);
            (r0, r1, r2) = before;
        }
    }

    /// <summary>
    /// Adds paths made of a match, one literal, then a repeat at slot 0 with the same offset. The
    /// literal at secondPosition is priced from mainPrices, and each repeat length from 2 up to the
    /// available length from the slot-0 prices. When afterFirst is AfterChoice's result for this
    /// offset and a choice consistent with the prior state, its R0 equals offset.
    /// </summary>
    private void RelaxMatchLiteralMatch(ReadOnlySpan<byte> frame, CabLzxMatchFinder matches, int from,
        int firstLength, int offset, byte choice, ParseStep afterFirst, int cost, CancellationToken ct)
    {
        var secondPosition = from + firstLength;
        // Needs room for the literal and a 2-byte match.
        if (secondPosition + 3 > frame.Length) return;

        // The repeat may run up to 257 bytes or to the frame end. Example: in a 100-byte frame, a
        // 20-byte match from 10 puts the literal at 30 and allows up to 69 repeat bytes, ending at
        // 100.
        var maximumLength = Math.Min(257, frame.Length - secondPosition - 1);
        var repeatLength = matches.RepeatLengthAt(secondPosition + 1, offset, maximumLength, ct);
        for (var length = 2; length <= repeatLength; length++)
            Relax(from, secondPosition + 1 + length,
                cost + mainPrices![frame[secondPosition]] + MatchPriceSlot(length, 0),
                afterFirst, ParseStepKind.MatchLiteralMatch, offset, firstLength, length, choice);
    }

    /// <summary>
    /// Returns the repeat state after applying choice to a copy of state: 1 and 2 swap their slot
    /// into R0, 3 pushes offset in and drops R2, and 0 changes nothing.
    /// </summary>
    private static ParseStep AfterChoice(ParseStep state, byte choice, int offset)
    {
        switch (choice)
        {
            case 1: (state.R0, state.R1) = (state.R1, state.R0); break;
            case 2: (state.R0, state.R2) = (state.R2, state.R0); break;
            case 3:
                state.R2 = state.R1; state.R1 = state.R0; state.R0 = (uint)offset;
                break;
        }
        return state;
    }

    /// <summary>
    /// Records the step at position to only if it is strictly cheaper than what is stored there; on
    /// equal cost the earlier path stays.
    /// </summary>
    private void Relax(int from, int to, int cost, ParseStep state, ParseStepKind kind, int offset,
        int firstLength, int secondLength, byte choice)
    {
        RelaxAttempts++;
        CheckParseWork();
        if (cost >= parseSteps[to].Cost) return;

        parseSteps[to] = new()
        {
            Cost = cost,
            Previous = from,
            Offset = offset,
            Length1 = (ushort)firstLength,
            Length2 = (ushort)secondLength,
            R0 = state.R0,
            R1 = state.R1,
            R2 = state.R2,
            Choice = choice,
            Kind = kind,
        };
    }

    /// <summary>
    /// Precomputes match prices for every slot and length, each adding the slot's footer bits.
    /// Lengths 2–8 use their own header symbol; lengths 9–257 use header 7 plus length symbol
    /// length − 9. Example: slot 13 at length 20 costs mainPrices[367] + 5 + lengthPrices[11].
    /// </summary>
    private void BuildMatchPrices(CancellationToken ct)
    {
        var steps = 0;
        for (var slot = 0; slot < matchPrices!.Length / 258; slot++)
        {
            var group = slot * 258;
            var footerBits = FooterBits(slot);
            for (var length = 2; length <= 8; length++)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                matchPrices[group + length] = mainPrices![256 + 8 * slot + length - 2] + footerBits;
            }
            var matchSlotPrice = mainPrices![256 + 8 * slot + 7] + footerBits;
            for (var length = 9; length <= 257; length++)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                matchPrices[group + length] = matchSlotPrice + lengthPrices![length - 9];
            }
        }
    }

    /// <summary>
    /// Reprices symbols from one parse: it counts symbol uses and uses 16-bit-limited code lengths
    /// as bit prices. Unused symbols cost one more than the longest used code, capped at 16, so a
    /// later pass can still choose them; for example, a longest used main code of 12 prices every
    /// unused main symbol at 13. An unused length tree falls back to DefaultLengthBits.
    /// </summary>
    private void PriceTokens(ReadOnlySpan<Token> parsed, CancellationToken ct)
    {
        var mainCounts = priceMainCounts!;
        var lengthCounts = priceLengthCounts;
        Array.Clear(mainCounts);
        Array.Clear(lengthCounts);
        var steps = 0;
        foreach (var token in parsed)
        {
            if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
            if (token.Length == 0)
            {
                mainCounts[token.Literal]++;
                continue;
            }

            var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
            mainCounts[256 + 8 * slot + Math.Min(token.Length - 2, 7)]++;
            if (token.Length >= 9) lengthCounts[token.Length - 9]++;
        }

        var mainLengths = priceMainLengths!; var lengthLengths = priceLengthLengths;
        packageWorkspace.Build(mainCounts, BlockUnits, mainLengths, ct);
        packageWorkspace.Build(lengthCounts, BlockUnits, lengthLengths, ct);
        var missingMain = Math.Min(BlockUnits, Highest(mainLengths) + 1);
        var missingLength = HasCounts(lengthCounts) ? Math.Min(BlockUnits, Highest(lengthLengths) + 1) : DefaultLengthBits;
        for (var i = 0; i < mainLengths.Length; i++) mainPrices![i] = mainCounts[i] == 0 ? missingMain : mainLengths[i];
        for (var i = 0; i < lengthLengths.Length; i++) lengthPrices![i] = lengthCounts[i] == 0 ? missingLength : lengthLengths[i];
    }

    /// <summary>
    /// Same repricing as PriceTokens, over the saved tokens of every frame in the unit.
    /// </summary>
    private void PriceUnit(int frameCount, CancellationToken ct)
    {
        var mainCounts = priceMainCounts!;
        var lengthCounts = priceLengthCounts;
        Array.Clear(mainCounts);
        Array.Clear(lengthCounts);
        var steps = 0;
        for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var parsed = unitPassTokens[frameIndex].AsSpan(0, unitPassCounts[frameIndex]);
            foreach (var token in parsed)
            {
                if ((++steps & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
                if (token.Length == 0)
                {
                    mainCounts[token.Literal]++;
                    continue;
                }

                var slot = token.Choice < 3 ? token.Choice : Slot(token.Offset);
                mainCounts[256 + 8 * slot + Math.Min(token.Length - 2, 7)]++;
                if (token.Length >= 9) lengthCounts[token.Length - 9]++;
            }
        }

        var mainLengths = priceMainLengths!; var lengthLengths = priceLengthLengths;
        packageWorkspace.Build(mainCounts, BlockUnits, mainLengths, ct);
        packageWorkspace.Build(lengthCounts, BlockUnits, lengthLengths, ct);
        var missingMain = Math.Min(BlockUnits, Highest(mainLengths) + 1);
        var missingLength = HasCounts(lengthCounts) ? Math.Min(BlockUnits, Highest(lengthLengths) + 1) : DefaultLengthBits;
        for (var i = 0; i < mainLengths.Length; i++) mainPrices![i] = mainCounts[i] == 0 ? missingMain : mainLengths[i];
        for (var i = 0; i < lengthLengths.Length; i++) lengthPrices![i] = lengthCounts[i] == 0 ? missingLength : lengthLengths[i];
    }

    private static int Highest(ReadOnlySpan<byte> lengths)
    {
        var result = 0;
        foreach (var length in lengths) result = Math.Max(result, length);
        return result;
    }

    private static bool HasCounts(ReadOnlySpan<int> counts)
    {
        foreach (var count in counts) if (count != 0) return true;
        return false;
    }

    /// <summary>
    /// Preallocated tree sender used for cost estimates and block output: it builds the operations,
    /// stores fresh into old, builds a pretree limited to 15 bits, writes its 20 lengths in 4 bits
    /// each, then writes each operation's code and extra bits.
    /// </summary>
    private void SendLengths(WordWriter writer, Span<byte> old, ReadOnlySpan<byte> fresh,
        CancellationToken ct)
    {
        var work = 0;
        var operationCount = BuildTreeOperations(old, fresh, treeOperations, ref work, ct);

        fresh.CopyTo(old);
        Array.Clear(treeCounts);
        for (var op = 0; op < operationCount; op++)
        {
            if ((++work & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
            treeCounts[treeOperations[op].Symbol]++;
        }
        packageWorkspace.Build(treeCounts, 15, treePreLengths, ct);
        foreach (var length in treePreLengths) writer.Bits(length, 4);
        Canonical(treePreLengths, treePreCodes, ct);
        for (var i = 0; i < operationCount; i++)
        {
            if ((++work & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
            var op = treeOperations[i];
            writer.Put(treePreCodes[op.Symbol]);
            writer.Bits((uint)op.Extra, op.Bits);
        }
    }

    /// <summary>
    /// Follows the same run and delta rules as the static SendLengths: zero runs of 20–51 and 4–19
    /// entries, repeated lengths in groups of 4–5, otherwise single deltas of old minus new modulo
    /// 17.
    /// </summary>
    internal static int BuildTreeOperations(ReadOnlySpan<byte> old, ReadOnlySpan<byte> fresh,
        Span<TreeOp> operations, ref int work, CancellationToken ct)
    {
        var count = 0;
        for (var position = 0; position < fresh.Length;)
        {
            if ((++work & (CancelEveryCalls - 1)) == 0) ct.ThrowIfCancellationRequested();
            var value = fresh[position]; var run = 1;
            while (position + run < fresh.Length && fresh[position + run] == value) run++;
            if (value == 0 && run >= 20)
            {
                // HashBits has the value 18, so this emits pretree symbol 18 with 5 extra bits.
                run = Math.Min(run, 51); operations[count++] = new(HashBits, run - 20, 5);
            }
            else if (value == 0 && run >= 4)
            {
                run = Math.Min(run, 19); operations[count++] = new(17, run - 4, 4);
            }
            else
            {
                if (run >= 4) run = Math.Min(run, 5);
                var difference = (old[position] - value + 17) % 17;
                if (run >= 4) { operations[count++] = new(19, run - 4, 1); operations[count++] = new(difference); }
                else { run = 1; operations[count++] = new(difference); }
            }
            position += run;
        }

        if (count > operations.Length) throw new InvalidOperationException("The LZX tree operation workspace is too small.");
        return count;
    }
}
