using System.Globalization;
using LanteZo.Core.Content;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

/// <summary>
/// Terminal viewing grammar for one held content target.
/// </summary>
internal sealed class TerminalContentViewer : IDisposable
{
    /// <summary>
    /// A logical line longer than MaxTextLine is shown and scanned as 4 KiB fragments. A newline
    /// further back or ahead than that is not found.
    /// </summary>
    private const int MaxWindow = 64 * 1024;
    private const int MaxTextLine = 4 * 1024;

    private readonly IHeldContentSource _source;
    private readonly PagedReader _reader;
    // A confidence-scored decoder verdict, not guaranteed truth.
    private readonly EncodingGuess _guess;
    private LineIndex? _lines;
    private readonly byte[] _window = new byte[MaxWindow];
    /// <summary>
    /// -1 until the first cycle. After that the index stays within Choices, because the modulo
    /// never yields -1.
    /// </summary>
    private int _encodingChoice = -1;
    private int _horizontalGraphemes;
    private long? _nextLine;
    private bool _nextStartsLine = true;
    private bool _topContinues;
    /// <summary>
    /// Aligned is the hex offset at the moment of switching. The exact text place is restored only
    /// if hex view has not moved since.
    /// </summary>
    private (long Offset, long? Line, bool Continues, long Aligned)? _textPlace;
    /// <summary>
    /// Unbounded until a frame has measured lines, and always while wrapping, so Pan is not clamped
    /// on stale widths.
    /// </summary>
    private int _widestShown = int.MaxValue;

    internal int TabStop { get; set; } = 8;
    internal bool ShowLineNumbers { get; set; } = true;

    internal TerminalContentViewer(IHeldContentSource source, EncodingGuess guess, bool hex)
    {
        _source = source;
        _guess = guess;
        // A file that does not look like text opens to hexadecimal: decoding it as a
        // text encoding would render meaningless glyphs and misplace every line.
        Hex = hex || guess.LooksBinary;
        // Hex must be assigned before this line, because StartOffset is 0 in hex and the preamble
        // length otherwise.
        Offset = StartOffset;
        TopLine = Hex ? null : 1;
        _reader = new PagedReader(source);
    }

    internal long? TopLine { get; private set; }
    /// <summary>
    /// Counts under the encoding now decoding. Example: "a" is 1 byte in UTF-8 and 2 in UTF-16.
    /// </summary>
    internal int EncodedLength(string text) => Encoding.GetByteCount(text);
    internal (long Offset, int Length)? Highlight { get; set; }
    internal event Action? PageLoaded
    {
        add => _reader.PageLoaded += value;
        remove => _reader.PageLoaded -= value;
    }

    internal bool Hex { get; private set; }
    internal long Offset { get; private set; }
    internal long Length => _reader.Length;
    internal string Path => _source.DisplayName;
    internal string EncodingName => Encoding.WebName;
    internal int HorizontalGraphemes => _horizontalGraphemes;
    internal string Evidence => _guess.Evidence;
    internal bool EncodingChosen => _encodingChoice >= 0;

    /// <summary>
    /// The status-line label for the held encoding and how it was decided.
    /// It is phrased as a hypothesis — the decoder is never certain.
    /// </summary>
    internal string EncodingLabel
    {
        get
        {
            if (EncodingChosen)
            {
                return TextDecoding.Choices[_encodingChoice].Label + " (F8)";
            }
            bool signature = _guess.PreambleLength > 0;
            string label = _guess.Encoding.CodePage switch
            {
                65001 when _guess.Evidence == "plain ASCII" => "ASCII",
                65001 when signature => "UTF-8 BOM",
                65001 => "UTF-8",
                1200 => signature ? "UTF-16 LE BOM" : "UTF-16 LE (guessed)",
                1201 => signature ? "UTF-16 BE BOM" : "UTF-16 BE (guessed)",
                _ when _guess.LooksBinary => "binary",
                _ => _guess.Encoding.WebName + " (not UTF-8)",
            };
            return label;
        }
    }

    internal string? ReadError => _reader.ReadError;

    internal bool IsStillNamed() => _source.IsStillNamed();

    internal Core.Inspect.InspectionReport Inspect(CancellationToken cancellation) =>
        Core.Inspect.Inspectors.Inspect(_source, cancellation);

    /// <summary>
    /// Code-page comparisons below rely on this being the encoding actually decoding, chosen or
    /// guessed.
    /// </summary>
    private System.Text.Encoding Encoding => _encodingChoice < 0
        ? _guess.Encoding
        : TextDecoding.Choices[_encodingChoice].Choice();

    /// <summary>
    /// The first *displayable* offset. A byte-order signature is skipped only while the
    /// guessed encoding decodes the file; in hex, or under another chosen encoding, its
    /// bytes are shown.
    /// </summary>
    private long StartOffset => Hex || (_encodingChoice >= 0 && Encoding.CodePage != _guess.Encoding.CodePage)
        ? 0
        : _guess.PreambleLength;

    internal bool ShowControls { get; set; }

    internal bool Wrap { get; set; }

    // With line numbers the gutter takes eleven cells; wrap to what is left, not
    // the whole terminal.
    private int WrapRoom(int width) => Math.Max(1, width - (ShowLineNumbers ? 11 : 0));

    /// <summary>
    /// Where each row of <paramref name="shown"/> begins, wrapped at <paramref name="room"/>
    /// cells. A grapheme is never divided: a combining mark stays beside its base, and a
    /// wide character moves whole to the next row.
    /// </summary>
    private static List<(int Start, int End)> WrapRows(string shown, int room)
    {
        List<(int Start, int End)> rows = [];
        int start = 0, at = 0, cells = 0;
        foreach (string grapheme in TerminalText.Graphemes(shown))
        {
            int width = TerminalText.ElementWidth(grapheme);
            // The cells > 0 test gives a grapheme wider than the room a row of its own instead of
            // an empty row before it.
            if (cells > 0 && cells + width > room)
            {
                rows.Add((start, at));
                start = at;
                cells = 0;
            }
            cells += width;
            at += grapheme.Length;
        }
        // Always closes the last row, so an empty line still counts as one row.
        rows.Add((start, at));
        return rows;
    }

    /// <summary>
    /// The rows a decoded byte range occupies when wrapped at <paramref name="room"/> cells,
    /// starting <paramref name="carry"/> cells along the logical line.
    /// </summary>
    private int WrappedRows(System.ReadOnlySpan<byte> bytes, int room, int carry) =>
        WrapRows(TerminalText.ContentEvidence(Encoding.GetString(bytes).TrimEnd('\r'), null, TabStop, carry, ShowControls), room).Count;

    /// <summary>
    /// The longest prefix of <paramref name="bytes"/>, cut on a character boundary, whose
    /// rendering fits the remaining <paramref name="rows"/>.
    /// </summary>
    private int FitWrapped(System.ReadOnlySpan<byte> bytes, int rows, int room, int carry)
    {
        int unit = TextDecoding.UnitSize(Encoding);
        int characters = bytes.Length / unit;
        // Binary search over a count of code units. Each probe is trimmed back to a whole
        // character before it is measured.
        int lo = 1, hi = characters, best = 0;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            int complete = WholeCharacters(bytes, mid * unit);
            if (complete > 0 && WrappedRows(bytes[..complete], room, carry) <= rows) { best = complete; lo = mid + 1; }
            else hi = mid - 1;
        }
        // Not even one character fits in what is left: take the first complete one
        // anyway, so the caller can discard the partial rows rather than start blank.
        for (int c = 1; best == 0 && c <= characters; c++)
        {
            best = WholeCharacters(bytes, c * unit);
        }
        // Never 0, so the caller always advances through the bytes.
        return best > 0 ? best : bytes.Length;
    }

    /// <summary>The longest prefix of <paramref name="bytes"/> that contains no partial character.</summary>
    private int WholeCharacters(System.ReadOnlySpan<byte> bytes, int length) =>
        Encoding.CodePage == 65001 ? Utf8CompleteEnd(bytes[..length], 0) : length;

    /// <summary>
    /// <paramref name="at"/>, unless it is a UTF-8 continuation byte, in which case the
    /// start of the next character. Slicing further left would strand continuation bytes
    /// without their lead byte.
    /// </summary>
    private int CharacterStart(System.ReadOnlySpan<byte> bytes, int at, int length)
    {
        if (Encoding.CodePage != 65001)
        {
            return at;
        }
        while (at < length && (bytes[at] & 0xC0) == 0x80)
        {
            at++;
        }
        return at;
    }

    /// <summary>
    /// How many rows the logical line beginning at <paramref name="start"/> occupies before
    /// <paramref name="end"/>, at <paramref name="room"/> cells per row.
    /// </summary>
    private int RowsBetween(long start, long end, int room)
    {
        byte[] buffer = new byte[(int)Math.Min(end - start, MaxTextLine)];
        int read = _reader.Read(start, buffer);
        var head = buffer.AsSpan(0, read);
        int cut = FindNewline(head, Encoding);
        return WrappedRows(cut >= 0 ? head[..cut] : head, room, 0);
    }

    /// <summary>
    /// The longest logical line at the end of [<paramref name="start"/>, <paramref name="end"/>)
    /// whose wrapped form fits in <paramref name="rows"/>. The wrap property keeps the number
    /// of rows a line occupies monotone in where it is cut, so this can search instead of scan.
    /// </summary>
    private long TailThatFits(long start, long end, int rows, int room)
    {
        int unit = TextDecoding.UnitSize(Encoding);
        byte[] buffer = new byte[(int)Math.Min(end - start, MaxTextLine)];
        // On a short read the line start itself is returned.
        if (_reader.Read(start, buffer) != buffer.Length) return start;
        int cut = FindNewline((System.ReadOnlySpan<byte>)buffer, Encoding);
        int length = cut >= 0 ? cut : buffer.Length;
        // Searches for the leftmost cut whose suffix still fits. The empty suffix always fits in
        // one row, so the search always ends.
        int lo = 0, hi = length / unit, best = hi;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            int at = CharacterStart(buffer, mid * unit, length);
            if (WrappedRows(buffer.AsSpan(at, length - at), room, 0) <= rows) { best = mid; hi = mid - 1; }
            else lo = mid + 1;
        }
        return start + CharacterStart(buffer, best * unit, length);
    }

    /// <summary>
    /// Move the top up by exactly <paramref name="rows"/> window rows, where a long logical
    /// line occupies as many rows as it wraps into. Stops at the start of the file. Each step
    /// is one logical line moved — never the whole rows of one line doubled.
    /// </summary>
    private void UpByRows(int width, int rows)
    {
        int room = WrapRoom(width);
        int moved = 0;
        while (Offset > StartOffset && moved < rows)
        {
            // The previous place is kept so it can be restored when the line above cannot begin
            // inside the window.
            long stopped = Offset;
            bool wasContinuation = _topContinues;
            long? wasNumber = TopLine;
            LineUp(width);
            // LineUp did not move.
            if (Offset >= stopped) break; // already at the start
            int full = RowsBetween(Offset, stopped, room);
            if (moved + full <= rows)
            {
                moved += full;
                continue;
            }
            // This line cannot start completely within the window. Begin the
            // largest suffix whose wrapped form fits; otherwise return to the
            // line below so keyboard, wheel, and PageUp cannot skip into its
            // middle.
            long tail = TailThatFits(Offset, stopped, rows - moved, room);
            if (tail >= stopped)
            {
                Offset = stopped;
                _topContinues = wasContinuation;
                TopLine = wasNumber;
            }
            else if (tail > Offset)
            {
                // A continuation, not a logical-line start; its number resumes
                // once that line has been identified.
                Offset = tail;
                _topContinues = true;
                TopLine = null;
            }
            break;
        }
    }

    /// <summary>
    /// Where the search hit falls inside a rendered source run, and how wide it reads — a
    /// tab or control picture is drawn wider than its bytes, so the highlight is sized from
    /// what is drawn, not from the byte count.
    /// </summary>
    private (int Start, int Length)? ShownHit(int start, int end, int carry)
    {
        // Only a hit whose first byte lies in this run is marked. A hit that begins in an earlier
        // run is not carried over.
        if (Highlight is not { } hit || hit.Offset < Offset + start || hit.Offset >= Offset + end)
        {
            return null;
        }
        int before = (int)(hit.Offset - Offset - start);
        // The match is clipped to the end of this run.
        int matched = (int)Math.Min(hit.Length, Offset + end - hit.Offset);
        // A tab's width depends on the column it lands on, and that column is the
        // carry — so a hit past a tab is measured from where it actually falls,
        // not from where a fresh render of the matched bytes alone would put it.
        string head = TerminalText.ContentEvidence(Encoding.GetString(_window.AsSpan(start, before)), null, TabStop, carry, ShowControls);
        string body = TerminalText.ContentEvidence(Encoding.GetString(_window.AsSpan(start + before, matched)), null, TabStop, carry + TerminalText.Width(head), ShowControls);
        // The second field is the end of the hit in the rendered string, not its length. Row
        // clipping relies on it being an end index.
        return (head.Length, head.Length + body.Length);
    }

    internal (IReadOnlyList<ScreenLine> Lines, long EndOffset, bool EndKnown) Screen(int width, int rows)
    {
        if (Offset >= Length)
        {
            return ([new ScreenLine("End of file", FrameTone.Muted)], Offset, false);
        }
        return Hex ? HexScreen(width, rows) : TextScreen(width, rows);
    }

    private int OffsetDigits => TerminalText.HexOffsetDigits(Length);

    // Sixteen bytes per row where the terminal is wide enough, eight where it is not.
    // A fixed sixteen pushes the ASCII pane past narrow terminals, where the byte
    // grid and the decoded text are each worth more than both together.
    private int HexPerRow(int width) => width < OffsetDigits + 70 ? 8 : 16;

    private (IReadOnlyList<ScreenLine>, long, bool) HexScreen(int width, int rows)
    {
        int per = HexPerRow(width);
        int digits = OffsetDigits;
        // rows * per is widened to long before the caps are applied.
        int count = (int)Math.Min(Math.Min((long)rows * per, MaxWindow), Length - Offset);
        bool known = _reader.TryRead(Offset, _window.AsSpan(0, count), out int have);
        List<ScreenLine> output = new(rows);
        for (int at = 0; at < have; at += per)
        {
            int chunk = Math.Min(per, have - at);
            var row = _window.AsSpan(at, chunk);
            string hex = Convert.ToHexString(row);
            System.Text.StringBuilder grouped = new(chunk * 3);
            for (int byteIndex = 0; byteIndex < chunk; byteIndex++)
            {
                if (byteIndex > 0) grouped.Append(' ');
                grouped.Append(hex.AsSpan(byteIndex * 2, 2));
            }
            // Only printable ASCII, 32–126, is shown as itself; every other byte is shown as '.'.
            string letters = new([.. row.ToArray().Select(value => value is >= 32 and <= 126 ? (char)value : '.')]);
            // The match is marked at its own offsets in the hex grid.
            (int Offset, int Length)? mark = null;
            if (Highlight is { } hit && hit.Offset < Offset + at + chunk && hit.Offset + hit.Length > Offset + at)
            {
                long from = Math.Max(hit.Offset, Offset + at);
                long through = Math.Min(hit.Offset + hit.Length, Offset + at + chunk);
                // Each byte takes three cells in the grid after the offset and " │ ". The length
                // drops the trailing space. Example: 8 digits and bytes 2–3 of a row mark cells
                // 17–21, which is "AB CD".
                mark = (digits + 3 + (int)(from - Offset - at) * 3, (int)(through - from) * 3 - 1);
            }
            string divider = TerminalGlyphs.VerticalLine;
            output.Add(new ScreenLine(
                $"{(Offset + at).ToString("X" + digits, CultureInfo.InvariantCulture)} {divider} {grouped.ToString().PadRight(per * 3 - 1)} {divider} {letters}",
                at / per % 2 == 0 ? FrameTone.Default : FrameTone.Accent,
                mark));
        }
        if (have == 0 && !known) output.Add(new ScreenLine("Loading bytes…", FrameTone.Muted));
        else if (known && Offset + have >= Length && output.Count < rows) output.Add(EndMarker);
        return (output, Offset + have, !known);
    }

    private (IReadOnlyList<ScreenLine>, long, bool) TextScreen(int width, int rows)
    {
        // This is a read cache of the source, not a line buffer. A cell is at most
        // two UTF-16 units, so a fully expanded window can contain many physical
        // source lines and still fill the terminal without retaining the viewport.
        int count = (int)Math.Min(Math.Min(Math.Max(MaxTextLine, rows * 1024), MaxWindow), Length - Offset);
        bool known = _reader.TryRead(Offset, _window.AsSpan(0, count), out int have);
        List<ScreenLine> output = new(rows);
        int unit = TextDecoding.UnitSize(Encoding);
        int local = 0;

        // A continuation starts mid-line. Its line number is the source number
        // counted from that first visible row, never the row's position in the screen.
        long? lineNumber = TopLine;
        bool begins = !_topContinues;
        int carry = 0;
        // Wrapping needs the whole length of every line: once a line wraps, any
        // horizontal position above the first graphemes would leave a blank body.
        _widestShown = Wrap ? int.MaxValue : 0;
        while (output.Count < rows && local < have)
        {
            int start = local;
            int stop = Math.Min(have, local + MaxTextLine);
            // Trim to whole code units so a fragment never splits one. Example: 4095 bytes in
            // UTF-16 become 4094.
            stop -= (stop - start) % unit;
            if (stop == start)
            {
                // No complete character is available here; render no placeholder
                // and leave the rest for a later frame.
                break;
            }
            int cut = FindNewline(_window.AsSpan(start, stop - start), Encoding);
            int end = cut < 0 ? stop : start + cut;
            // The end of the file is within this read only when end reaches Length - Offset.
            if (cut < 0 && Encoding.CodePage == 65001 && end < Length - Offset)
            {
                // Only the end of the file may pretend a complete fragment is text.
                // Otherwise the line continues past what was read; stop before a
                // partial character rather than escaping its bytes.
                end = Utf8CompleteEnd(_window.AsSpan(start, end - start), start);
            }
            // Nothing complete is left before the read runs out.
            if (end == start && cut < 0) break;
            // The terminal decides nothing about text meaning: this is the encoding the
            // viewer decoded with (chosen, BOM-signalled, or gambled), not an assumed
            // UTF-8. Meaningless bytes still become glyphs under that encoding.
            string materialized = Encoding.GetString(_window.AsSpan(start, end - start)).TrimEnd('\r');
            string divider = TerminalGlyphs.VerticalLine;
            string prefix;
            if (!ShowLineNumbers)
            {
                prefix = "";
            }
            else if (begins)
            {
                // {number,8} only pads, so a number of nine or more digits widens this row's
                // gutter. An unknown number shows an ellipsis.
                prefix = lineNumber is { } number ? $"{number,8} {divider} " : $"       {TerminalGlyphs.Ellipsis} {divider} ";
            }
            else
            {
                prefix = $"       + {divider} ";
            }
            if (begins)
            {
                // A logical line's tab columns begin at zero — even a continuation,
                // whose start does not align to a fixed width from the left edge.
                carry = 0;
            }
            // A tab is a column-relative movement, not a fixed run of spaces, so a
            // match that follows one is measured from where it actually falls.
            var escapes = new List<(int Offset, int Length)>();
            string shown = TerminalText.ContentEvidence(materialized, escapes, TabStop, carry, ShowControls);

            if (Wrap)
            {
                int room = Math.Max(1, TerminalText.RowRoom(width) - TerminalText.Width(prefix));
                List<(int Start, int End)> wrapped = WrapRows(shown, room);
                if (wrapped.Count > rows - output.Count)
                {
                    // Keep what fits and leave the rest for the next frame.
                    int fit = FitWrapped(_window.AsSpan(start, end - start), rows - output.Count, room, carry);
                    if (fit < end - start)
                    {
                        end = start + fit;
                        cut = -1;
                        materialized = Encoding.GetString(_window.AsSpan(start, fit)).TrimEnd('\r');
                        escapes.Clear();
                        shown = TerminalText.ContentEvidence(materialized, escapes, TabStop, carry, ShowControls);
                        wrapped = WrapRows(shown, room);
                    }
                }
                (int Offset, int Length)? hitShown = ShownHit(start, end, carry);
                // Nine spaces, the divider and a space: the same eleven cells as a numbered
                // gutter.
                string continuation = prefix.Length == 0 ? "" : "         " + TerminalGlyphs.VerticalLine + " ";
                for (int row = 0; row < wrapped.Count && output.Count < rows; row++)
                {
                    (int begin, int finish) = wrapped[row];
                    string rowPrefix = row == 0 ? prefix : continuation;
                    int offset = TerminalText.Width(rowPrefix);
                    List<(int Offset, int Length)> mark = [];
                    foreach ((int Offset, int Length) escape in escapes)
                    {
                        int from = Math.Max(escape.Offset, begin), through = Math.Min(escape.Offset + escape.Length, finish);
                        if (from < through) mark.Add((offset + TerminalText.Width(shown[begin..from]), through - from));
                    }
                    (int Offset, int Length)? hit = null;
                    // The hit tuple's second field is an end index into the rendered string, not a
                    // length, so both fields are clipped against the row's start and end.
                    if (hitShown is { } shownHit && Math.Max(shownHit.Offset, begin) < Math.Min(shownHit.Length, finish))
                    {
                        int from = Math.Max(shownHit.Offset, begin), through = Math.Min(shownHit.Length, finish);
                        hit = (offset + TerminalText.Width(shown[begin..from]), Math.Max(1, TerminalText.Width(shown[from..through])));
                    }
                    output.Add(new ScreenLine(TerminalText.Cell(rowPrefix + shown[begin..finish], width), FrameTone.Default, hit, mark));
                }
            }
            else
            {
                // The marker takes one cell whenever the view is panned, and its width is counted
                // before any escape or hit.
                string continuation = _horizontalGraphemes > 0 ? "‹" : "";
                string[] graphemes = [.. TerminalText.Graphemes(shown)];
                // Counts graphemes, not cells. Pan clamps to this.
                _widestShown = Math.Max(_widestShown, graphemes.Length);
                string visible = string.Concat(graphemes.Skip(_horizontalGraphemes));
                string text = TerminalText.Cell(prefix + continuation + visible, TerminalText.RowRoom(width));
                int cut_ = graphemes.Take(_horizontalGraphemes).Sum(TerminalText.ElementWidth);
                // The gutter and the scroll marker are always drawn, so an escape can only
                // sit where that fixed lead leaves room.
                int at = TerminalText.Width(prefix + continuation);
                List<(int Offset, int Length)> spans = [];
                foreach ((int Offset, int Length) escape in escapes)
                {
                    // Cells from the visible edge. A negative start means the escape is partly
                    // panned off, so only its visible part is kept.
                    int begin = TerminalText.Width(shown[..escape.Offset]) - cut_;
                    int quantity = escape.Length;
                    if (begin < 0)
                    {
                        quantity += begin;
                        begin = 0;
                    }
                    if (quantity > 0 && at + begin < width) spans.Add((at + begin, Math.Min(quantity, width - at - begin)));
                }
                // The fragment stopped without a newline before the data read ran out.
                bool partialEnd = cut < 0 && end < have; // a line too long for one window; continued
                (int Offset, int Length)? hit = null;
                if (Highlight is { } found && found.Offset >= Offset + start && found.Offset < Offset + end)
                {
                    int before = (int)(found.Offset - Offset - start);
                    int matched = (int)Math.Min(found.Length, Offset + end - found.Offset);
                    int scrolled = _horizontalGraphemes;
                    string lead = TerminalText.ContentEvidence(Encoding.GetString(_window.AsSpan(start, before)), null, TabStop, carry, ShowControls);
                    string visibleMatch = string.Concat(TerminalText.Graphemes(lead).Skip(scrolled));
                    int matchedLead = TerminalText.Graphemes(lead).Count();
                    string body = TerminalText.ContentEvidence(Encoding.GetString(_window.AsSpan(start + before, matched)), null, TabStop, carry + TerminalText.Width(lead), ShowControls);
                    // A match that starts left of the panned edge is not highlighted.
                    if (matchedLead >= scrolled)
                    {
                        hit = (TerminalText.Width(prefix + continuation + visibleMatch), Math.Max(1, TerminalText.Width(body)));
                    }
                }
                output.Add(new ScreenLine(text + (partialEnd && TerminalText.Width(text) < width ? " " + TerminalGlyphs.Continued : ""), partialEnd ? FrameTone.Muted : FrameTone.Default, hit, spans));
            }
            // The carry runs on across the fragments of one logical line so tab columns stay
            // aligned. It is reset when the next row begins a line.
            carry = carry + TerminalText.Width(shown);
            if (cut >= 0 && lineNumber is { } current) lineNumber = current + 1;
            begins = cut >= 0;
            // Skip the newline's whole code unit. The guard below stops the loop if no progress
            // was made.
            local = cut < 0 ? end : end + unit;
            if (local <= start) break;
        }
        if (output.Count == 0 && !known) output.Add(new ScreenLine("Loading text…", FrameTone.Muted));
        else if (known && Offset + local >= Length && output.Count < rows) output.Add(EndMarker);
        // Forward takes its line number and line-start state from the last text frame, so it
        // should follow a Screen call at the current offset.
        _nextLine = lineNumber;
        _nextStartsLine = begins;
        return (output, Offset + local, !known);
    }

    private static int Utf8CompleteEnd(System.ReadOnlySpan<byte> bytes, int start)
    {
        int at = bytes.Length - 1;
        while (at >= 0 && (bytes[at] & 0xC0) == 0x80) at--;
        // Only continuation bytes with no lead in sight: keep them all rather than return an empty
        // prefix.
        if (at < 0) return start + bytes.Length;
        byte lead = bytes[at];
        // An invalid lead byte counts as one byte wide. Example: a run ending E2 82 finds lead E2
        // (three bytes) with only two present, so the end moves back to E2.
        int width = lead < 0x80 ? 1 : (lead & 0xE0) == 0xC0 ? 2 : (lead & 0xF0) == 0xE0 ? 3 : (lead & 0xF8) == 0xF0 ? 4 : 1;
        return start + (at + width > bytes.Length ? at : bytes.Length);
    }

    private static int FindNewline(System.ReadOnlySpan<byte> bytes, System.Text.Encoding encoding)
    {
        int unit = TextDecoding.UnitSize(encoding);
        if (unit == 1) return bytes.IndexOf((byte)'\n');
        // In UTF-16 or UTF-32 a newline is the unit whose low-order byte is 0x0A and whose other
        // bytes are zero. Little-endian holds that byte first, big-endian last. Scanning only on
        // unit boundaries means U+010A (0A 01 in UTF-16 LE) is not taken for a newline.
        bool bigEndian = encoding.CodePage is 1201 or 12001;
        for (int at = 0; at + unit <= bytes.Length; at += unit)
        {
            int low = bigEndian ? at + unit - 1 : at;
            if (bytes[low] != '\n') continue;
            bool clean = true;
            for (int part = 0; part < unit; part++)
            {
                if (at + part != low && bytes[at + part] != 0) clean = false;
            }
            if (clean) return at;
        }
        return -1;
    }

    private static ScreenLine EndMarker => new(TerminalText.NarrowGlyphs ? "-- end of file --" : "── end of file ──", FrameTone.Muted);

    internal void Forward(long next)
    {
        // Offsets that do not advance, or that reach the end, are ignored.
        if (next <= Offset || next >= Length) return;
        Offset = next;
        TopLine = Hex ? null : _nextLine;
        _topContinues = !Hex && !_nextStartsLine;
    }

    internal void Jump(long offset, long? line = null)
    {
        // Offset == Length is allowed and shows the end-of-file line.
        if (offset < 0 || offset > Length) return;
        Offset = offset;
        TopLine = Hex ? null : line;
        _topContinues = false;
        _horizontalGraphemes = 0;
    }

    internal void SetTopLine(long offset, long line)
    {
        // Applied only while the view is still at that offset and starting a logical line, so a
        // late result cannot mislabel a moved view.
        if (!Hex && Offset == offset && !_topContinues) TopLine = line;
    }

    internal void LineDown(int width)
    {
        if (Hex)
        {
            int bytesPerLine = HexPerRow(width);
            if (Offset + bytesPerLine < Length) Offset += bytesPerLine;
            return;
        }
        (long next, bool logical) = NextLineStart(Offset);
        if (next >= Length || next <= Offset) return;
        // Lifted addition: an unknown number stays unknown. Leaving a continuation always yields
        // an unknown number.
        TopLine = logical && !_topContinues ? TopLine + 1 : null;
        Offset = next;
        _topContinues = !logical;
    }

    internal void LineUp(int width)
    {
        if (Hex)
        {
            int bytesPerLine = HexPerRow(width);
            Offset = Math.Max(0, Offset - bytesPerLine);
            return;
        }

        if (Offset <= StartOffset) return;
        int adjustment = TextDecoding.UnitSize(Encoding);
        // At a logical start, step back one code unit so the preceding newline is skipped; from a
        // continuation, Offset is already mid-line and its own line start is wanted.
        var (previous, logical) = LineStartAt(_topContinues ? Offset : Offset - adjustment);
        if (previous >= Offset) return;
        // True when the old top began a logical line. Only then can a known number above 1 be
        // decremented; otherwise the number becomes unknown.
        bool wasContinuation = !_topContinues;
        Offset = previous;
        TopLine = logical
            ? previous == StartOffset ? 1 : wasContinuation && TopLine is > 1 and long old ? old - 1 : null
            : null;
        _topContinues = !logical;
    }

    internal void PageUp(int width, int rows)
    {
        if (Wrap && !Hex)
        {
            UpByRows(width, Math.Max(1, rows));
            return;
        }
        for (int line = 0; line < Math.Max(1, rows) && Offset > (Hex ? 0 : StartOffset); line++) LineUp(width);
    }

    private (long Offset, bool Logical) LineStartAt(long position)
    {
        if (position <= StartOffset) return (StartOffset, true);
        int unit = TextDecoding.UnitSize(Encoding);
        // Aligns the position to whole code units counted from StartOffset. Example: UTF-16 with a
        // 2-byte signature turns position 7 into 6.
        position = Math.Max(StartOffset, position - (position - StartOffset) % unit);
        int scan = (int)Math.Min(MaxTextLine, position - StartOffset);
        scan -= scan % unit;
        if (scan == 0) return (position, position == StartOffset);
        byte[] bytes = new byte[scan];
        if (_reader.Read(position - scan, bytes) != scan) return (position, false);
        int index = LastNewline(bytes, Encoding);
        if (index >= 0) return (position - scan + index + unit, true);
        // No newline within 4 KiB: the fragment start is returned as a continuation, unless it is
        // the first line.
        return position - scan == StartOffset ? (StartOffset, true) : (position - scan, false);
    }

    private (long Offset, bool Logical) NextLineStart(long position)
    {
        int unit = TextDecoding.UnitSize(Encoding);
        int available = (int)Math.Min(MaxTextLine, Length - position);
        available -= available % unit;
        if (available <= 0) return (Length, true);
        byte[] bytes = new byte[available];
        int read = _reader.Read(position, bytes);
        read -= read % unit;
        int index = FindNewline(bytes.AsSpan(0, read), Encoding);
        // With no newline in 4 KiB, the next top is a fragment boundary. It is logical only at the
        // end of the file.
        return index >= 0 ? (position + index + unit, true) : (position + read, position + read >= Length);
    }

    internal long? ComputeLine(long offset, CancellationToken ct)
    {
        if (Hex) return null;
        // The index is built with the encoding and start offset current at first use. Encoding
        // changes and refreshes reset it.
        _lines ??= new LineIndex(_source, Encoding, StartOffset);
        var expected = _reader.Revision;
        long? value = null;
        // The number is computed against the held source. If the revision moved meanwhile, the
        // index is dropped and null is returned rather than a stale number.
        _reader.WithSource(source =>
        {
            value = _lines.LineAt(offset, ct: ct);
            if (source.GetRevision() != expected)
            {
                _lines = null;
                value = null;
            }
        });
        return value;
    }

    internal void JumpToHit(long offset, int length, int width)
    {
        Highlight = (offset, Math.Max(1, length));
        long anchor = offset;
        if (Hex)
        {
            int bytesPerLine = HexPerRow(width);
            // Hex rows are aligned to multiples of the bytes per row from offset 0. Example:
            // offset 100 with 16 per row anchors at 96.
            anchor = offset - offset % bytesPerLine;
        }
        else
        {
            // A newline is looked for only in the 4 KiB before the hit. A hit deeper into a longer
            // line becomes the top itself. This reuses _window as scratch; the next frame reads it
            // again.
            int back = (int)Math.Min(MaxTextLine, offset - StartOffset);
            var window = _window.AsSpan(0, back);
            if (back > 0 && _reader.TryRead(offset - back, window, out int read) && read == back)
            {
                int unit = TextDecoding.UnitSize(Encoding);
                int last = LastNewline(window, Encoding);
                if (last >= 0) anchor = offset - back + last + unit;
                else if (offset - back == StartOffset) anchor = StartOffset;
            }
        }
        Jump(anchor);
        // Jump clears _topContinues, so it is set after. The top continues a line only when no
        // line start was found behind the hit.
        _topContinues = !Hex && anchor == offset && !IsLineStart(anchor);
    }

    private bool IsLineStart(long offset) => offset <= StartOffset || LineStartAt(offset).Offset == offset;

    private static int LastNewline(System.ReadOnlySpan<byte> bytes, System.Text.Encoding encoding)
    {
        int unit = TextDecoding.UnitSize(encoding);
        int last = -1;
        for (int start = 0;;)
        {
            int found = FindNewline(bytes[start..], encoding);
            if (found < 0) return last;
            last = start + found;
            start = last + unit;
            if (start >= bytes.Length) return last;
        }
    }

    internal void Pan(int graphemes)
    {
        int widest = Math.Max(0, _widestShown - 1);
        // Clamped one short of the widest line so at least one grapheme stays visible. Example:
        // widest 10 allows 9. An existing position is never reduced by the clamp.
        _horizontalGraphemes = graphemes < 0 ? Math.Max(0, _horizontalGraphemes + graphemes) : Math.Min(_horizontalGraphemes + graphemes, Math.Max(_horizontalGraphemes, widest));
    }

    internal void Home()
    {
        Offset = Hex ? 0 : StartOffset;
        TopLine = Hex ? null : 1;
        _topContinues = false;
    }

    internal void End(int width, int rows)
    {
        if (Length == 0) { Home(); return; }
        if (Hex)
        {
            // The bytes per line under the current width (8 on a narrow terminal, 16
            // otherwise).
            int bytesPerLine = HexPerRow(width);
            // Example: Length 100 at 16 per row puts the last row at 96, and 5 rows start the
            // screen at 32.
            long last = (Length - 1) / bytesPerLine * bytesPerLine;
            Offset = Math.Max(0, last - (long)(Math.Max(1, rows) - 1) * bytesPerLine);
            return;
        }
        // The top starts past the last byte and is walked up, so the final rows fill the screen.
        Offset = Length;
        TopLine = null;
        _topContinues = false;
        if (Wrap)
        {
            UpByRows(width, Math.Max(1, rows));
            return;
        }
        for (int line = 0; line < Math.Max(1, rows) && Offset > StartOffset; line++) LineUp(width);
    }

    internal void ToggleHex(int width)
    {
        Hex = !Hex;
        _horizontalGraphemes = 0;
        if (Hex)
        {
            int bytesPerLine = HexPerRow(width);
            _textPlace = (Offset, TopLine, _topContinues, Offset - Offset % bytesPerLine);
            Offset -= Offset % bytesPerLine;
            TopLine = null;
            return;
        }
        if (_textPlace is { } place && place.Aligned == Offset)
        {
            Offset = place.Offset;
            TopLine = place.Line;
            _topContinues = place.Continues;
            _textPlace = null;
            return;
        }
        var (start, logical) = LineStartAt(Math.Max(StartOffset, Offset));
        Offset = start;
        TopLine = start == StartOffset ? 1 : null;
        _topContinues = !logical;
        _textPlace = null;
    }

    internal void CycleEncoding()
    {
        long previous = Offset;
        long? previousLine = TopLine;
        bool wasHex = Hex;
        int previousUnit = TextDecoding.UnitSize(Encoding);
        _encodingChoice = (_encodingChoice + 1) % TextDecoding.Choices.Count;
        _lines = null; // line numbers depend on the chosen code unit
        Hex = false;
        _textPlace = null;
        _horizontalGraphemes = 0;
        // The new encoding sets a new floor, and a remembered position was
        // computed under the old one: returning to Automatic on UTF-8-with-BOM
        // must not leave the BOM's bytes displayed where they would now garble
        // the text.
        var (start, logical) = LineStartAt(Math.Max(StartOffset, previous));
        Offset = start;
        TopLine = start == StartOffset
            ? 1
            : !wasHex && logical && start == previous && TextDecoding.UnitSize(Encoding) == previousUnit
                ? previousLine : null;
        _topContinues = !logical;
    }

    internal bool Refresh()
    {
        bool changed = _reader.Refresh();
        // The line index is dropped whenever the content changed.
        if (changed) _lines = null;
        return changed;
    }

    internal long? FindLine(long line, CancellationToken ct, Action<long>? progress = null)
    {
        if (line < 1) throw new ArgumentOutOfRangeException(nameof(line));
        _lines ??= new LineIndex(_source, Encoding, StartOffset);
        var expected = _reader.Revision;
        long? result = null;
        _reader.WithSource(source =>
        {
            // A revision change throws instead of returning a line start from the old content.
            result = _lines.FindLineStart(line, progress is null ? null : new InlineProgress(progress), ct);
            if (source.GetRevision() != expected)
            {
                _lines = null;
                throw new IOException("The held file changed during line lookup. Refresh and try again.");
            }
        });
        return result;
    }

    internal long Find(string pattern, long from, bool backward, CancellationToken ct)
    {
        var expected = _reader.Revision;
        long result;
        if (Hex)
        {
            byte[] bytes = ContentSearch.ParseHex(pattern) ?? throw new ArgumentException("Enter hex bytes such as 4D 5A or 0x4D,0x5A.", nameof(pattern));
            result = backward ? ContentSearch.FindBytesBackward(_reader, from, bytes, ct) : ContentSearch.FindBytes(_reader, from, bytes, ct);
        }
        else
        {
            result = backward ? ContentSearch.FindTextBackward(_reader, Encoding, from, pattern, false, ct) : ContentSearch.FindText(_reader, Encoding, from, pattern, false, ct);
        }
        // Checked after the search, so an offset found in changed content is never returned.
        _reader.WithSource(source =>
        {
            if (source.GetRevision() != expected) throw new IOException("The held file changed during search. Refresh and try again.");
        });
        return result;
    }

    public void Dispose() => _reader.Dispose();

    private sealed class InlineProgress(Action<long> report) : IProgress<long> { public void Report(long value) => report(value); }

    internal readonly record struct ScreenLine(string Text, FrameTone Tone, (int Offset, int Length)? Mark = null, IReadOnlyList<(int Offset, int Length)>? Escapes = null);
}
