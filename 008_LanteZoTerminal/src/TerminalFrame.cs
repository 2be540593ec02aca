using System.Text.RegularExpressions;

namespace LanteZo.Terminal;

/// <summary>
/// Cell-addressed text frame, shared with the text TUI.
/// </summary>
internal sealed partial class TerminalFrame
{
    private readonly List<Run> _runs;
    private readonly HashSet<int> _promptRows;

    public TerminalFrame(int width, int height)
    {
        Width = width;
        Height = height;
        _runs = [];
        _promptRows = [];
    }

    internal IReadOnlyList<Run> Runs => _runs;
    internal int Width { get; }
    internal int Height { get; }
    internal (int X, int Y)? Cursor { get; set; }
    internal (int X, int Y)? Focus { get; set; }

    /// <summary>Rewrites the key row's legend before it is placed.</summary>
    internal Func<string, string>? KeyRowText { get; init; }

    /// <summary>
    /// Where the painted modal sits, so its cells are told apart from the page's own.
    /// </summary>
    internal (int X, int Width, int Y, int Bottom)? TargetRegion { get; set; }

    /// <summary>
    /// Marks a row a prompt owns, so its cells belong to the status region, not the page behind it.
    /// </summary>
    internal void MarkPromptRow(int row) => _promptRows.Add(row);

    internal void Put(int y, int x, string text, bool emphasis = false, int? limit = null,
        FrameTone tone = FrameTone.Default, TerminalRole? role = null, int ls = 0, bool typed = false)
    {
        // A start outside the frame drops the run entirely. A start inside is clipped to the right
        // edge.
        if (y < 0 || y >= Height || x < 0 || x >= Width)
        {
            return;
        }

        // A clock or file name with a control character in it must not reach a terminal.
        text = GuardControls(text);
        // Example: width 80, x 70 and limit 20 give 10 cells.
        var cells = Math.Min(Width - x, limit ?? Width);
        // Typed text on the bottom row is user input and is never rewritten or fitted as a legend.
        var keyRow = y == Height - 1 && KeyRowText is not null && !typed;
        if (keyRow)
        {
            // The rewrite runs on trimmed text, and its output is guarded again because it can
            // bring in characters the first pass never saw.
            text = GuardControls(KeyRowText!(text.TrimEnd()));
        }

        // The key row is fitted and padded to its cells, so a shorter legend leaves no trail of the last one.
        if (y == Height - 1 && x == 0 && !typed && text.Contains("Esc", StringComparison.Ordinal))
        {
            text = TerminalText.PadCell(TerminalText.FitHints(text, cells), cells);
        }
        else if (keyRow && x == 0)
        {
            text = TerminalText.PadCell(text, cells);
        }

        _runs.Add(new(x, y, TerminalText.Cell(text, cells), emphasis, tone) { Role = role, Ls = ls, Extent = cells });
    }

    /// <summary>A horizontal rule of box-drawing glyphs.</summary>
    internal void PutRule(int y, int x, int cells) => PutStructure(y, x, new string('─', Math.Max(1, cells)));

    /// <summary>A run of horizontal box-drawing, promoted when the backend retires that letterform.</summary>
    internal void PutStructure(int y, int x, string glyphs)
    {
        // An empty glyph string adds no run.
        if (y < 0 || y >= Height || x < 0 || x >= Width || glyphs.Length == 0)
        {
            return;
        }

        var promoted = TerminalGlyphs.Structure(glyphs,
            TerminalText.NarrowGlyphs ? GlyphTier.Narrow : TerminalGlyphs.Tier);
        // Extent runs to the right edge even when the glyph string is shorter than that.
        var cells = Width - x; // a rule has no text to honour, so it registers to the edge
        _runs.Add(new(x, y, TerminalText.SliceCells(promoted, 0, cells), false, FrameTone.Muted)
        {
            Role = TerminalRole.Separator, Extent = cells, Structure = true
        });
    }

    /// <summary>
    /// A horizontal bar: the filled share as '#', the rest as '-'. Composing paints it for the look.
    /// </summary>
    internal void PutBar(int y, int x, int cells, double share)
    {
        if (y < 0 || y >= Height || x < 0 || x >= Width || cells <= 0)
        {
            return;
        }

        cells = Math.Min(cells, Width - x);
        // NaN and infinities count as an empty bar; other shares are held to 0–1.
        share = double.IsFinite(share) ? Math.Clamp(share, 0, 1) : 0;
        // Math.Round rounds halves to even, so a share of 0.25 over 10 cells fills 2, not 3.
        var filled = (int)Math.Round(share * cells);
        _runs.Add(new(x, y, new string('#', filled) + new string('-', cells - filled), false, FrameTone.Default)
        {
            Role = TerminalRole.BarFill, Extent = cells, Bar = share
        });
    }

    // C0/C1 controls move the cursor or switch character sets; BiDi controls reorder what the eye reads
    // against what the terminal counts. No honest file name carries any of them.
    internal static string GuardControls(string text)
    {
        var first = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (IsUnsafe(text[i]))
            {
                first = i;
                break;
            }
        }

        // With nothing to escape the same string comes back and nothing is allocated.
        if (first < 0)
        {
            return text;
        }

        var b = new System.Text.StringBuilder(text.Length + 16).Append(text, 0, first);
        for (var i = first; i < text.Length; i++)
        {
            var c = text[i];
            if (IsUnsafe(c))
            {
                b.Append("\\u{").Append(((int)c).ToString("X", System.Globalization.CultureInfo.InvariantCulture)).Append('}');
            }
            else
            {
                b.Append(c);
            }
        }

        return b.ToString();
    }

    // Controls, C1 controls, 1564 (the Arabic letter mark), bidi marks, embeddings and isolates.
    internal static bool IsUnsafe(char c) =>
        c is < (char)0x20 or >= (char)0x7F and <= (char)0x9F or (char)1564
            or >= (char)0x200E and <= (char)0x200F
            or >= (char)0x202A and <= (char)0x202E
            or >= (char)0x2066 and <= (char)0x2069;

    internal string AsMonospaceText() => Compose(TerminalLook.Current).Text();

    /// <summary>Sizes the frame into grapheme cells, with each cell carrying what it means.</summary>
    internal ComposedFrame Compose(TerminalLook look)
    {
        // Sizes each '…' as the '.' the console draws for it.
        static string ConsoleEllipses(string text)
        {
            if (!text.Contains('…'))
            {
                return text;
            }

            var b = new System.Text.StringBuilder(text.Length);
            var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (e.MoveNext())
            {
                var element = e.GetTextElement();
                b.Append(element == "…" ? "." : element);
            }
            return b.ToString();
        }

        var cells = new ComposedCell[Height][];
        for (var y = 0; y < Height; y++)
        {
            cells[y] = new ComposedCell[Width];
            // Every cell starts as a blank, the bottom row in the key-row background, the rest as
            // body.
            for (var x = 0; x < Width; x++)
                cells[y][x] = new(" ", y == Height - 1 ? TerminalRole.Keys : TerminalRole.Body, RegionOf(x, y));
        }

        foreach (var run in _runs)
        {
            // The ASCII tier wins over structure promotion.
            var text = look.Tier == GlyphTier.Ascii ? TerminalText.AsciiSymbols(run.Text)
                // Structure runs are promoted to the look's own tier.
                : run.Structure ? TerminalGlyphs.Structure(run.Text, look.Tier)
                // The Linux console covers U+2026 with a glyph of its own, so it is sized as '.'.
                : TerminalGlyphs.LinuxConsole && look.Tier == GlyphTier.Safe ? ConsoleEllipses(run.Text)
                : run.Text;
            // Order decides the paint: a bar, then an explicit title, then any other named role,
            // so a named role on the key row skips key painting. Runs paint in the order they were
            // put, and a later run overwrites an earlier one's cells.
            if (run.Bar is { } share)
            {
                PaintBar(cells, run, share, look);
            }
            else if (run.Role is TerminalRole.TitleActive or TerminalRole.TitleTarget or TerminalRole.TitleDestructive)
            {
                // Title roles get the label-and-rule treatment.
                PaintTitle(cells, run, text, look, run.Role);
            }
            else if (run.Role is { } role)
            {
                PaintRole(cells, run, text, role, look);
            }
            else if (run.Emphasis && Cursor is { } cursor && cursor.Y == run.Y && run.Y != Height - 1)
            {
                // The line cursor is the highlighted run itself. A cursor run from column 0 makes the whole
                // row status-owned.
                if (run.X == 0)
                {
                    for (var x = 0; x < Width; x++)
                        cells[run.Y][x] = cells[run.Y][x] with { Region = TerminalRegion.Status };
                }

                // A cursor run from column 0 gets the overlay-argument role, one starting further
                // right the plain cursor role.
                Paint(cells, run.Y, run.X, text, _ => (run.X == 0 ? TerminalRole.OverlayArgument : TerminalRole.Cursor, 0));
            }
            else if (run.Y == Height - 1)
            {
                PaintKeys(cells, run, text);
            }
            else if (run.Y == 0 && (run.Emphasis || run.Tone == FrameTone.Target))
            {
                PaintTitle(cells, run, text, look);
            }
            else if (!run.Emphasis && IsRule(run.Text))
            {
                // A rule is already a line — no background behind it, ever.
                Paint(cells, run.Y, run.X, text, _ => (TerminalRole.Separator, 0));
            }
            else
            {
                Paint(cells, run.Y, run.X, text, _ => (DefaultRole(run.Tone, run.Emphasis), 0));
            }
        }

        // On a painted look the caret cell, and the continuation cells of a wide glyph under it, take the
        // prompt insertion role once every other fill has settled.
        if (look.Kind == LookKind.Painted && Cursor is { } caret && caret.Y >= 0 && caret.Y < Height
            && caret.X >= 0 && caret.X < Width && cells[caret.Y][caret.X].Text.Length > 0)
        {
            cells[caret.Y][caret.X] = cells[caret.Y][caret.X] with { Role = TerminalRole.PromptInsertion, Ls = 0 };
            for (var x = caret.X + 1; x < Width && cells[caret.Y][x].Text.Length == 0; x++)
                cells[caret.Y][x] = cells[caret.Y][x] with { Role = TerminalRole.PromptInsertion, Ls = 0 };
        }

        if (TerminalText.AmbiguousWide)
        {
            foreach (var row in cells)
            {
                ReserveSlack(row);
            }
        }

        return new(cells);
    }

    /// <summary>Leaves one trailing cell clear of a row an ambiguous glyph stretches a terminal wider than counted.</summary>
    private static void ReserveSlack(ComposedCell[] row)
    {
        // Rows with no ambiguous glyph, or already ending in a blank, are left alone.
        if (row.Length == 0 || ComposedFrame.AmbiguousWideCount(row) == 0 || row[^1].Text == " ")
        {
            return;
        }

        // Walks back over continuation cells to the print cell of a wide glyph, so the glyph is
        // blanked whole. Example: a width-10 row whose wide glyph sits at 8 and 9 has both cells
        // set to a space.
        var end = row.Length - 1;
        while (end > 0 && row[end].Text.Length == 0)
        {
            end--;
        }

        for (var x = end; x < row.Length; x++)
        {
            row[x] = row[x] with { Text = " " };
        }
    }

    /// <summary>Which region a cell belongs to: the key row, a prompt row, the painted modal, or the page.</summary>
    private TerminalRegion RegionOf(int x, int y)
    {
        if (y == Height - 1)
        {
            return TerminalRegion.KeyRow;
        }

        if (_promptRows.Contains(y))
        {
            return TerminalRegion.Status;
        }

        // Bottom is exclusive. The key row comes first, then prompt rows, then the modal.
        if (TargetRegion is { } target && x >= target.X && x < target.X + target.Width
            && y >= target.Y && y < target.Bottom)
        {
            return TerminalRegion.TargetPage;
        }

        return TerminalRegion.Page;
    }

    // Blanks, dashes and pipes with at least one box-drawing line among them.
    private static bool IsRule(string text) =>
        text.Trim().Length > 0 && text.All(static c => c is ' ' or '-' or '|' or '─' or '━' or '│' or '┃')
                               && text.Any(static c => c is '─' or '━' or '│' or '┃');

    /// <summary>
    /// The face a tone gets when nothing better names it.
    /// </summary>
    internal static TerminalRole DefaultRole(FrameTone tone, bool emphasis)
    {
        if (emphasis)
        {
            return tone switch
            {
                FrameTone.Mark => TerminalRole.CursorMarked,
                FrameTone.Warning => TerminalRole.WarningCursor,
                _ => TerminalRole.CursorBar,
            };
        }

        return tone switch
        {
            FrameTone.Accent => TerminalRole.Accent,
            FrameTone.Muted => TerminalRole.Secondary,
            FrameTone.Mark => TerminalRole.Marked,
            FrameTone.Success => TerminalRole.Success,
            FrameTone.Warning => TerminalRole.Warning,
            FrameTone.Escape => TerminalRole.Escape,
            _ => TerminalRole.Body,
        };
    }

    private void Paint(ComposedCell[][] rows, int y, int x, string text,
        Func<int, (TerminalRole Role, int Ls)> roleAt)
    {
        var row = rows[y];
        var column = x;
        var offset = 0;
        foreach (var element in TerminalText.Graphemes(text))
        {
            var width = TerminalText.ElementWidth(element);
            // Returns rather than skipping, so a wide glyph that does not fit ends the run and no
            // narrower glyph after it slips into the last cell.
            if (column + width > Width)
            {
                // A too-long row stops at the edge, never wraps into the rows below it.
                return;
            }

            // Offsets count UTF-16 chars from the start of the text, the same indexing KeySpans
            // and the column-header check use.
            var role = roleAt(offset);
            offset += element.Length;
            // Reached only by a zero-width element at the edge, which gets no cell.
            if (column >= Width)
            {
                // No room, no cell.
                continue;
            }

            // A run that stops on a wide glyph's print cell leaves its continuation for whatever follows.
            if (row[column].Text.Length == 0 && column > 0)
            {
                row[column - 1] = row[column - 1] with { Text = " " };
            }

            row[column] = new(element, role.Role, row[column].Region, role.Ls);
            for (var i = 1; i < width; i++)
            {
                row[column + i] = new(string.Empty, role.Role, row[column + i].Region, role.Ls);
            }

            // A continuation cell right after the glyph is cleared to a space, so a wide glyph that was
            // overwritten leaves no orphaned half behind.
            var next = column + Math.Max(1, width);
            if (next < Width && row[next].Text.Length == 0)
            {
                row[next] = row[next] with { Text = " " };
            }

            column += width;
        }
    }

    /// <summary>
    /// Paints a run whose role the caller named; an error becomes a heading and a detail where the look asks for a chip.
    /// </summary>
    private void PaintRole(ComposedCell[][] rows, Run run, string text, TerminalRole role, TerminalLook look)
    {
        // In the status region or the modal, the look's status setting decides the chip, elsewhere
        // its general one.
        var chip = role == TerminalRole.Error && (RegionOf(run.X, run.Y) is TerminalRegion.Status or TerminalRegion.TargetPage
            ? look.ErrorAsChipOnStatus : look.ErrorAsChip);
        if (role == TerminalRole.ColumnHeader)
        {
            // Blanks on the line are spacing, not label.
            Paint(rows, run.Y, run.X, text, offset =>
                (offset < text.Length && text[offset] == ' ' ? TerminalRole.Secondary : role, 0));
        }
        else if (!chip)
        {
            Paint(rows, run.Y, run.X, text, _ => (role, run.Ls));
        }
        else
        {
            var heading = text.TrimStart();
            var start = text.Length - heading.Length;
            var wordAt = heading.IndexOfAny([' ', ':'],
                heading.StartsWith("! ", StringComparison.Ordinal) ? 2 : 0);
            // Example: for "  ! Disk full" the heading is "! Disk full", start is 2 and the search
            // from index 2 finds the blank at 6, so end is 8: "  ! Disk" takes the heading role,
            // leading blanks included, and " full" the detail.
            var end = start + (wordAt < 0 ? heading.Length : wordAt);
            // The leading word, after an optional "! ", is the heading; the rest is detail.
            Paint(rows, run.Y, run.X, text, offset => (offset < end ? TerminalRole.ErrorHeading : TerminalRole.ErrorDetail, 0));
        }
    }

    /// <summary>
    /// Paints a title label and inlines a rule after it, up to the run's extent.
    /// </summary>
    private void PaintTitle(ComposedCell[][] rows, Run run, string text, TerminalLook look,
        TerminalRole? explicitRole = null)
    {
        // An unnamed caller falls back to the tone the run already had.
        var role = explicitRole ?? (!run.Emphasis ? TerminalRole.TitleTarget
            : run.Tone == FrameTone.Warning ? TerminalRole.TitleDestructive : TerminalRole.TitleActive);
        var (labelRole, ruleRole) = role switch
        {
            TerminalRole.TitleTarget => (TerminalRole.TitleTarget, TerminalRole.RuleTarget),
            TerminalRole.TitleDestructive => (TerminalRole.TitleDestructive, TerminalRole.RuleDestructive),
            _ => (TerminalRole.TitleActive, TerminalRole.RuleActive),
        };

        // A destructive title says so in text as well as in colour.
        var label = text.TrimEnd();
        // Any '!' in the label counts as already saying so. The "=^.^=  " prefix, 7 chars, stays
        // in front of the inserted "! ".
        if (labelRole == TerminalRole.TitleDestructive && !label.Contains('!'))
        {
            label = label.StartsWith("=^.^=  ", StringComparison.Ordinal)
                ? "=^.^=  ! " + label[7..]
                : "! " + label;
        }

        var labelWidth = TerminalText.Width(label);
        Paint(rows, run.Y, run.X, label, _ => (labelRole, 0));
        // The rule starts one cell past the label and reaches the run's extent, or the label's end
        // if wider, clipped to the frame. Example: X 0, extent 40, label width 12 gives 27 rule
        // glyphs from 13 to 39.
        var end = Math.Min(Width, run.X + Math.Max(run.Extent, labelWidth));
        var start = run.X + labelWidth + 1;
        if (start >= end)
        {
            return;
        }

        // Narrow and ASCII tiers draw the inlined rule with '-'.
        var inner = string.Concat(Enumerable.Repeat(look.Tier is GlyphTier.Narrow or GlyphTier.Ascii ? "-" : "─", end - start));
        Paint(rows, run.Y, start, inner, _ => (ruleRole, 0));
    }

    // One key token: modifier chords (`Ctrl+X`), named keys, single capitals, punctuation keys and
    // slash-joined alternatives (`x/m`).
    [GeneratedRegex(@"^(?:(?:Ctrl|Alt|Shift|Cmd|Opt)\+)+\S+$|^(?:F\d{1,2}|Enter|Esc|Tab|Space|Bksp|Backspace|Del|Delete|Ins|Insert|Home|End|PgUp|PgDn|Up|Down|Left|Right|[A-Z]|[a-z](?=/)|\d(?=/)|-[A-Za-z]|[/?:=+*\[\].,<>!-])(?:/(?:F\d{1,2}|Enter|Esc|Tab|Space|Bksp|Del|Insert|Home|End|PgUp|PgDn|Dn|Up|Down|Left|Right|[A-Za-z]|\d|[+-]))*$")]
    private static partial Regex KeyPattern();

    // Named keys that also read as plain words.
    private static readonly HashSet<string> BareKeyWords = new(StringComparer.Ordinal)
    {
        "Up", "Down", "Left", "Right", "Home", "End", "Enter", "Tab", "Space", "Insert", "Delete", "Del", "Esc",
    };

    /// <summary>Character index ranges of everything on the row that spends the key voice.</summary>
    internal static List<(int Start, int Length)> KeySpans(string text)
    {
        var spans = new List<(int, int)>();
        var previousWasKey = false;
        var previousToken = "";
        var i = 0;
        while (i < text.Length)
        {
            // A gap of two or more spaces separates one legend from the next.
            var gap = 0;
            while (i < text.Length && text[i] == ' ')
            {
                i++;
                gap++;
            }

            if (i >= text.Length)
            {
                break;
            }

            var start = i;
            while (i < text.Length && text[i] != ' ')
            {
                i++;
            }

            var word = text[start..i];
            // Only a gap of two or more blanks ends a legend. A single blank keeps the key streak
            // going.
            if (gap >= 2)
            {
                previousWasKey = false;
            }

            // Right after a key, a token counts as another key only when it repeats it, or when it is a
            // slash pair, a chord or a function key that is not one of the bare key words.
            var key = KeyPattern().IsMatch(word)
                && (!previousWasKey || word == previousToken
                    || !BareKeyWords.Contains(word)
                        && (word.Contains('/') || word.Contains('+')
                            || word.Length > 1 && word[0] == 'F' && char.IsAsciiDigit(word[1])));
            if (key)
            {
                spans.Add((start, word.Length));
            }

            previousWasKey = key;
            previousToken = word;
        }

        return spans;
    }

    private void PaintKeys(ComposedCell[][] rows, Run run, string text)
    {
        // Keys get the key-cap voice, blanks stay row background, and the labels between take the run's tone.
        var keys = KeySpans(text);
        TerminalRole labelRole = run.Tone switch
        {
            FrameTone.Warning => TerminalRole.Warning,
            FrameTone.Success => TerminalRole.Success,
            FrameTone.Mark => TerminalRole.Marked,
            _ => TerminalRole.ChipLabel,
        };
        // A key span wins over the blank test, so its cells are key caps even where a label would
        // be.
        Paint(rows, run.Y, run.X, text, offset => (keys.Any(span => offset >= span.Start && offset < span.Start + span.Length)
            ? TerminalRole.KeyCap : offset < text.Length && text[offset] == ' ' ? TerminalRole.Keys : labelRole, 0));
    }

    /// <summary>
    /// Paints a bar in whole cells, or in eighths of a cell where a painted look has the full glyph set.
    /// </summary>
    private void PaintBar(ComposedCell[][] rows, Run run, double share, TerminalLook look)
    {
        var width = Math.Min(run.Extent, Width - run.X);
        var row = rows[run.Y];
        // Roles are read before the bar overwrites them. The first state role found colours the
        // whole bar.
        var changes = Enumerable.Range(run.X, width).Select(x => row[x].Role).ToArray();
        // A bar laid over cells that already carry a state takes that state's role for every cell.
        var state = changes.Any(role => role is TerminalRole.Marked or TerminalRole.CursorMarked
            or TerminalRole.FreeSpaceWarning or TerminalRole.FreeSpaceDone);
        var stateRole = changes.FirstOrDefault(role => role is TerminalRole.Marked or TerminalRole.CursorMarked
            or TerminalRole.FreeSpaceWarning or TerminalRole.FreeSpaceDone);
        // No block glyphs on the narrow and ASCII tiers, nor under a state on a look that is not painted.
        var plain = look.Tier is GlyphTier.Narrow or GlyphTier.Ascii || state && look.Kind != LookKind.Painted;
        var glyphs = new string[width];
        var codes = new TerminalRole[width];
        // Whole cells unless the look is painted, on the full tier, and no state lies under the
        // bar.
        if (plain || look.Kind != LookKind.Painted || look.Tier != GlyphTier.Full || state)
        {
            var filled = (int)Math.Round(share * width);
            for (var i = 0; i < width; i++)
            {
                glyphs[i] = i < filled ? plain ? "#" : "█" : plain ? "-" : "░";
                codes[i] = state ? stateRole : i < filled ? TerminalRole.ProgressDone : TerminalRole.ProgressRemaining;
            }

            // On a painted look the remainder stays blank.
            if (!state && !plain && look.Kind == LookKind.Painted)
            {
                // Blanks replace only the '░' remainder, so a plain or state bar keeps its '-' or
                // state glyphs.
                for (var i = filled; i < width; i++)
                {
                    glyphs[i] = " ";
                }
            }
        }
        else
        {
            // The bar steps in eighths of a cell.
            var units = (int)Math.Round(share * width * 8);
            for (var i = 0; i < width; i++)
            {
                var eighth = Math.Clamp(units - 8 * i, 0, 8);
                glyphs[i] = eighth == 8 ? "█" : eighth == 0 ? " " : TerminalGlyphs.Eighths[eighth];
                codes[i] = eighth > 0 ? TerminalRole.ProgressDone : TerminalRole.ProgressRemaining;
            }
        }

        for (var i = 0; i < width; i++)
        {
            // The region stays and Ls is reset, so a bar never carries a run's Ls.
            row[run.X + i] = new(glyphs[i], codes[i], row[run.X + i].Region, 0);
        }
    }

    /// <summary>One placed piece of text and how to paint it.</summary>
    internal readonly record struct Run(int X, int Y, string Text, bool Emphasis, FrameTone Tone)
    {
        /// <summary>
        /// Ls, like Role, passes through to the painted cells only on the named-role path.
        /// </summary>
        internal TerminalRole? Role { get; init; }
        internal int Ls { get; init; }
        /// <summary>
        /// Extent is the cells the run claims from X, whatever its text's width.
        /// </summary>
        internal int Extent { get; init; }
        internal double? Bar { get; init; }
        internal bool Structure { get; init; }
    }
}
