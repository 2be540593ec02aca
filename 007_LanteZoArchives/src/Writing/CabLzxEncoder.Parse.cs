namespace LanteZo.Archives.Writing;

internal sealed partial class CabLzxEncoder
{
    /// <summary>
    /// One optimal pass over a frame from the given repeat state: every position reached is
    /// extended by a literal, by the repeat offsets R0–R2, by each reported match for the lengths
    /// its nearer reports do not reach, and (extended) by a match, a literal and the same match
    /// again; the cheapest path is kept. Its tokens go to <c>tokens</c>; returns their count and
    /// the repeat state at the frame's end.
    /// </summary>
    private (int Count, uint R0, uint R1, uint R2) ParseOptimalPass(ReadOnlySpan<byte> frame, CabLzxMatchFinder matches,
        uint startR0, uint startR1, uint startR2, bool extended, CancellationToken ct)
    {
        parseCancellation = ct;
        int n = frame.Length;
        for (int i = 1; i <= n; i++) parseSteps[i].Cost = int.MaxValue;
        parseSteps[0] = new ParseStep { Cost = 0, Previous = -1, R0 = startR0, R1 = startR1, R2 = startR2 };
        for (int position = 0; position < n; position++)
        {
            var state = parseSteps[position];
            if (state.Cost == int.MaxValue) continue;
            ExpandedPositions++;
            int cost = state.Cost;
            Relax(position, position + 1, cost + mainPrices![frame[position]], state, ParseStepKind.Literal, 0, 0, 0, 0);
            int maximum = Math.Min(257, n - position);
            if (maximum < 2) continue;

            // The repeat offsets, each priced as its own slot.
            for (byte choice = 0; choice < 3; choice++)
            {
                uint repeat = choice == 0 ? state.R0 : choice == 1 ? state.R1 : state.R2;
                int length = matches.RepeatLengthAt(position, (int)repeat, maximum, ct);
                if (length < 2) continue;
                var after = AfterChoice(state, choice, (int)repeat);
                for (int l = 2; l <= length; l++)
                {
                    FullLengthSteps++;
                    Relax(position, position + l, cost + MatchPriceSlot(l, choice), after, ParseStepKind.Match, (int)repeat, l, 0, choice);
                }
                if (extended && position + length < n)
                    RelaxMatchLiteralMatch(frame, matches, position, length, (int)repeat, choice, after,
                        cost + MatchPriceSlot(length, choice), ct);
            }

            // Reported matches rise in length and fall in nearness; each covers the lengths the
            // nearer ones before it cannot. An offset equal to a repeat is sent as that repeat.
            var found = matches.MatchesAt(position);
            CandidateVisits += found.Length;
            int covered = 1;
            CabLzxMatch longest = default;
            foreach (var candidate in found)
            {
                int length = Math.Min(candidate.Length, maximum);
                if (length <= covered) continue;
                uint offset = (uint)candidate.Offset;
                if (offset == state.R0 || offset == state.R1 || offset == state.R2)
                {
                    covered = length;
                    continue;
                }
                int slot = Slot(candidate.Offset);
                var after = AfterChoice(state, 3, candidate.Offset);
                for (int l = covered + 1; l <= length; l++)
                {
                    FullLengthSteps++;
                    Relax(position, position + l, cost + MatchPriceSlot(l, slot), after, ParseStepKind.Match, candidate.Offset, l, 0, 3);
                }
                covered = length;
                longest = new CabLzxMatch((ushort)length, candidate.Offset);
            }
            if (extended && longest.Length >= 2 && position + longest.Length < n)
                RelaxMatchLiteralMatch(frame, matches, position, longest.Length, longest.Offset, 3,
                    AfterChoice(state, 3, longest.Offset), cost + MatchPriceSlot(longest.Length, Slot(longest.Offset)), ct);
        }

        // The path is walked back from the frame's end, then its tokens are written in order.
        int count = 0;
        for (int at = n; at > 0; at = parseSteps[at].Previous)
            count += parseSteps[at].Kind == ParseStepKind.MatchLiteralMatch ? 3 : 1;
        int write = count;
        for (int at = n; at > 0; at = parseSteps[at].Previous)
        {
            var step = parseSteps[at];
            int from = step.Previous;
            switch (step.Kind)
            {
                case ParseStepKind.Literal:
                    tokens[--write] = new Token(frame[from], 0, 0, 0);
                    break;
                case ParseStepKind.Match:
                    tokens[--write] = new Token(0, step.Length1, step.Offset, step.Choice);
                    break;
                default:
                    tokens[--write] = new Token(0, step.Length2, step.Offset, 0);
                    tokens[--write] = new Token(frame[from + step.Length1], 0, 0, 0);
                    tokens[--write] = new Token(0, step.Length1, step.Offset, step.Choice);
                    break;
            }
        }
        var end = parseSteps[n];
        return (count, end.R0, end.R1, end.R2);
    }

    /// <summary>Code lengths of at most <paramref name="limit"/> bits for the symbol counts.</summary>
    private static byte[] Lengths(ReadOnlySpan<int> counts, int limit)
    {
        var result = new byte[counts.Length];
        new PackageWorkspace().Build(counts, limit, result, default);
        return result;
    }

    /// <summary>Hands each frame's payload to the writer with the frame's plain size; a payload past the bound is refused.</summary>
    private void Emit(ReadOnlySpan<Payload> payloads, ReadOnlySpan<UnitFrame> frames, Action<ReadOnlyMemory<byte>, int> writeBlock,
        CancellationToken ct)
    {
        if (payloads.Length != frames.Length) throw new InvalidOperationException("An LZX block lost a frame.");
        for (int i = 0; i < payloads.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (payloads[i].Length > MaxFramePayload) throw new InvalidOperationException("An LZX frame exceeded its bound.");
            writeBlock(payloads[i].Bytes, frames[i].Bytes.Length);
        }
    }

    /// <summary>
    /// Ships closed units as one compressed block. When a frame of it would pass the payload bound,
    /// the longest prefix of units that fits goes out compressed and the rest follow the same way;
    /// a single unit that cannot fit goes out as an uncompressed block.
    /// </summary>
    private void EmitCompressedGuarded(ReadOnlySpan<EncodedUnit> units, Action<ReadOnlyMemory<byte>, int> writeBlock, CancellationToken ct)
    {
        while (!units.IsEmpty)
        {
            ct.ThrowIfCancellationRequested();
            bool guarded = false;
            int take = units.Length;
            for (; take >= 1; take--)
            {
                var payloads = Compress(units[..take], oldMain!, oldLengths!, ct, out var nextMain, out var nextLengths);
                if (Fits(payloads))
                {
                    if (guarded) FrameGuardPrefixCount++;
                    Emit(payloads, flatFrames.AsSpan(0, payloads.Length), writeBlock, ct);
                    oldMain = nextMain;
                    oldLengths = nextLengths;
                    break;
                }
                if (!guarded) FrameGuardCount++;
                guarded = true;
            }
            if (take == 0)
            {
                EmitRaw(units[0], writeBlock, ct);
                take = 1;
            }
            units = units[take..];
        }
    }

    private static bool Fits(ReadOnlySpan<Payload> payloads)
    {
        foreach (var payload in payloads)
            if (payload.Length > MaxFramePayload) return false;
        return true;
    }
}
