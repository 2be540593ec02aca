// Edits and renders single-line terminal fields as terminal elements, keeping their cursor visible.
namespace LanteZo.Terminal;

internal sealed class TerminalTextField
{
    private string _text = "";
    /// <summary>
    /// _cursor is a UTF-16 index into _text, and _anchor is the other end of a selection, or -1
    /// when there is none.
    /// </summary>
    private int _cursor;
    private int _anchor = -1;
    internal int Limit { get; private set; } = 4096;

    internal string Text => _text;
    internal int Cursor => _cursor;
    /// <summary>
    /// A selection exists only while the anchor is set and differs from the cursor; anchor 5 with
    /// cursor 2 gives (2, 3).
    /// </summary>
    internal (int Start, int Length)? Selection => _anchor >= 0 && _anchor != _cursor
        ? (Math.Min(_anchor, _cursor), Math.Abs(_anchor - _cursor)) : null;

    /// <summary>
    /// Returns null when the paste is applied or ignored as empty; otherwise it returns a message
    /// saying why, and the text is left untouched.
    /// </summary>
    internal string? PasteLine(string value)
    {
        // Only trailing line breaks are dropped, so a single copied line that ends in a newline is
        // still accepted.
        value = value.TrimEnd('\r', '\n');
        if (value.Length == 0) return null;
        if (value.Contains('\n') || value.Contains('\r')) return "Several lines were pasted and this field takes one, so nothing was pasted.";
        // The selection will be replaced, so its length counts as free room: limit 10, text 8 and
        // selection 3 leave 5.
        var available = Limit - _text.Length + (Selection is { } selection ? selection.Length : 0);
        if (value.Length > available) return $"The paste has {value.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} characters; this field takes {Limit.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}, so nothing was pasted.";
        Insert(value);
        return null;
    }

    /// <summary>
    /// Clips the text to the limit (at least 1) and selects the range only when both ends fall on
    /// text-element boundaries; otherwise the cursor goes to the end with no selection.
    /// </summary>
    internal void Set(string text, int limit = 4096, int selectStart = 0, int selectLength = 0)
    {
        Limit = Math.Max(1, limit);
        _text = Clip(text, Limit);
        var boundaries = Boundaries(_text);
        if (selectLength > 0 && boundaries.Contains(selectStart) && boundaries.Contains(selectStart + selectLength))
        {
            _anchor = selectStart; _cursor = selectStart + selectLength;
        }
        else { _anchor = -1; _cursor = _text.Length; }
    }

    /// <summary>
    /// Each guard needs the modifiers to match exactly, so a chord with extra modifiers falls past
    /// the switch.
    /// </summary>
    internal TerminalTextField.Result Edit(LanteZo.Core.Commands.KeyChord key, string? typed)
    {
        var plain = key.Mods == LanteZo.Core.Commands.KeyMods.None;
        var ctrl = key.Mods == LanteZo.Core.Commands.KeyMods.Ctrl;
        var alt = key.Mods == LanteZo.Core.Commands.KeyMods.Alt;
        var selection = Selection;
        switch (key.Key)
        {
            // With a selection, Left and Right collapse it to its start or end instead of stepping
            // one element.
            case "Left" when plain: return Move(selection?.Start ?? Previous(_cursor));
            case "Right" when plain: return Move(selection is { } right ? right.Start + right.Length : Next(_cursor));
            case "Left" when ctrl: case "B" when alt: return Move(WordStart(_cursor));
            case "Right" when ctrl: case "F" when alt: return Move(WordEnd(_cursor));
            case "A" when ctrl: case "Home" when plain: return Move(0);
            case "E" when ctrl: case "End" when plain: return Move(_text.Length);
            case "D" when ctrl: case "Delete" when plain:
                // Deletes the selection or the one element after the cursor; at the end Next
                // returns the length, which gives an empty Replace that only clears the anchor.
                return selection is { } victim ? Replace(victim.Start, victim.Length, "") : Replace(_cursor, Next(_cursor) - _cursor, "");
            case "Back" when plain:
                if (selection is { } removed) return Replace(removed.Start, removed.Length, "");
                var previous = Previous(_cursor);
                return Replace(previous, _cursor - previous, "");
            case "W" when ctrl: case "Back" when alt:
                var wordStart = WordStart(_cursor);
                return Replace(wordStart, _cursor - wordStart, "");
            case "K" when ctrl: return Replace(_cursor, _text.Length - _cursor, "");
            case "U" when ctrl: return Replace(0, _text.Length, "");
        }
        // An unmatched chord is inserted only when TerminalInput.IsTypedText accepts it together
        // with the typed text.
        return TerminalInput.IsTypedText(key, typed) ? Insert(typed!) : Result.Unhandled;
    }

    internal Result Insert(string value)
    {
        var (start, length) = Selection ?? (_cursor, 0);
        // Empty or oversized input changes nothing and leaves the selection in place, but the
        // result is still Moved.
        if (value.Length == 0 || _text.Length - length + value.Length > Limit) return Result.Moved;
        return Replace(start, length, value);
    }

    private Result Replace(int start, int length, string value)
    {
        // An empty edit becomes a plain move, so the selection is still cleared.
        if (length == 0 && value.Length == 0) return Move(_cursor);
        _text = string.Concat(_text.AsSpan(0, start), value, _text.AsSpan(start + length));
        // The cursor lands right after the inserted text.
        _cursor = start + value.Length; _anchor = -1;
        return Result.Changed;
    }

    private Result Move(int position) { _cursor = Math.Clamp(position, 0, _text.Length); _anchor = -1; return Result.Moved; }

    internal enum Result { Unhandled, Moved, Changed }

    /// <summary>
    /// Lists every text-element start plus the text length, beginning with 0: "ab" gives [0, 1, 2]
    /// and an empty string gives [0]. Math.Max(1, …) makes sure the loop always advances.
    /// </summary>
    private static List<int> Boundaries(string text)
    {
        var boundaries = new List<int> { 0 };
        for (var index = 0; index < text.Length;)
        {
            index = Math.Min(text.Length, index + Math.Max(1, System.Globalization.StringInfo.GetNextTextElementLength(text, index)));
            boundaries.Add(index);
        }
        return boundaries;
    }

    /// <summary>
    /// At index 0 no boundary is smaller, so LastOrDefault yields 0.
    /// </summary>
    private int Previous(int index) => Boundaries(_text).LastOrDefault(boundary => boundary < index);

    private int Next(int index) => index < _text.Length ? Boundaries(_text).First(boundary => boundary > index) : _text.Length;

    private bool IsWordElement(int start) => // Nonspacing marks are indivisible in this engine but lie outside both letters and numbers.
        start < _text.Length && char.IsLetterOrDigit(_text, start);

    /// <summary>
    /// Starting from the boundary at or before index, walks back over non-word elements and then
    /// over word elements; in "foo bar" it returns 4 from 7, and 0 from 4.
    /// </summary>
    private int WordStart(int index)
    {
        var boundaries = Boundaries(_text);
        var position = boundaries.LastIndexOf(boundaries.LastOrDefault(boundary => boundary <= index));
        while (position > 0 && !IsWordElement(boundaries[position - 1])) position--;
        while (position > 0 && IsWordElement(boundaries[position - 1])) position--;
        return boundaries[position];
    }

    /// <summary>
    /// Mirrors WordStart by moving forward; in "foo bar" it returns 3 from 0, and 7 from 3.
    /// </summary>
    private int WordEnd(int index)
    {
        var boundaries = Boundaries(_text);
        var position = boundaries.IndexOf(boundaries.First(boundary => boundary >= index));
        while (position < boundaries.Count - 1 && !IsWordElement(boundaries[position])) position++;
        while (position < boundaries.Count - 1 && IsWordElement(boundaries[position])) position++;
        return boundaries[position];
    }

    /// <summary>
    /// Cuts at the last element boundary that is not past the limit, so an element is never split.
    /// </summary>
    private static string Clip(string text, int limit) => text.Length <= limit ? text : text[..Boundaries(text).Last(boundary => boundary <= limit)];

    /// <summary>
    /// Returns the visible segments, each flagged as selected or not, and the screen column of the
    /// cursor.
    /// </summary>
    internal (IReadOnlyList<(string Text, bool Selected)> Segments, int CursorColumn) Render(int width)
    {
        width = Math.Max(3, width);
        var boundaries = Boundaries(_text);
        // EndColumn holds the element's own width, and StartColumn holds its cumulative starting
        // column.
        var elements = new List<(int Start, int End, string Evidence, int EndColumn, int StartColumn)>();
        var column = 0;
        for (var index = 0; index + 1 < boundaries.Count; index++)
        {
            var text = TerminalText.FieldElementEvidence(_text[boundaries[index]..boundaries[index + 1]],
                index > 0 ? _text[boundaries[index - 1]..boundaries[index]] : null,
                index + 2 < boundaries.Count ? _text[boundaries[index + 1]..boundaries[index + 2]] : null);
            var elementWidth = TerminalText.Width(text);
            elements.Add((boundaries[index], boundaries[index + 1], text, elementWidth, column));
            column += elementWidth;
        }

        // Sums the widths of the elements that end at or before the cursor, which gives the
        // cursor's column in the full text.
        var cursorColumn = elements.Where(element => element.End <= _cursor).Sum(element => element.EndColumn);
        // Scrolls only when the text plus one cursor cell overflows, keeping the cursor two
        // columns from the right edge; width 10 with 20 narrow columns and the cursor at the end
        // gives offset 12.
        var offset = column + 1 <= width ? 0 : Math.Max(0, cursorColumn - (width - 2));
        // One more column is skipped to make room for the leading ellipsis; in the example drawing
        // starts at column 13, so 7 elements follow "<" and the cursor falls at column 8.
        var visibleStart = offset == 0 ? 0 : offset + 1;
        var selection = Selection;
        var segments = new List<(string Text, bool Selected)>();
        var rendered = 0;
        var rendered_cursor = -1;
        // ASCII arrows replace the ellipsis when narrow glyphs or the Linux console are in use.
        var ellipsis = TerminalText.NarrowGlyphs || TerminalGlyphs.LinuxConsole ? "<" : "…";
        var forwardEllipsis = TerminalText.NarrowGlyphs || TerminalGlyphs.LinuxConsole ? ">" : "…";
        if (offset > 0) { segments.Add((ellipsis, false)); rendered++; }
        foreach (var element in elements.Where(element => element.StartColumn >= visibleStart))
        {
            // The cursor column is recorded before the fit check, so a cursor on the first cut-off
            // element sits on the trailing ellipsis.
            if (element.Start == _cursor) rendered_cursor = rendered;
            // The last column stays free of text.
            if (rendered + element.EndColumn > width - 1) { segments.Add((forwardEllipsis, false)); break; }
            var insideSelection = selection is { } range && element.Start >= range.Start && element.End <= range.Start + range.Length;
            // Adjacent elements with the same selection state merge into one segment, but never
            // into the leading ellipsis.
            if (segments.Count > 0 && segments[^1].Selected == insideSelection && (segments.Count != 1 || offset <= 0)) segments[^1] = (segments[^1].Text + element.Evidence, insideSelection);
            else segments.Add((element.Evidence, insideSelection));
            rendered += element.EndColumn;
        }
        // A cursor with no visible element starting at it goes just after the drawn text, kept
        // inside the width.
        if (rendered_cursor < 0) rendered_cursor = Math.Min(rendered, width - 1);
        return (segments, rendered_cursor);
    }
}
