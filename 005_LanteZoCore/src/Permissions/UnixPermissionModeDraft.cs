/*
 * Holds an editable Unix mode in which each of the twelve mode bits may be set, cleared or
 * unknown, and keeps it in step with an octal text field. Bit edits resync the octal text, while
 * typed octal replaces every bit and marks all of them as touched. TryGetChange builds a
 * ChangePermissionMode from the bits and the touched mask, and succeeds only when the visible text
 * still matches.
 */
namespace LanteZo.Core.Permissions;

using LanteZo.Core.FileSystem;
using System;
using System.IO;

internal sealed class UnixPermissionModeDraft
{
    private const UnixFileMode All = UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead
        | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead
        | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead
        | UnixFileMode.StickyBit | UnixFileMode.SetGroup | UnixFileMode.SetUser;
    /// <summary>
    /// _known marks bits with a defined value, _mode holds their values and _touched marks bits the
    /// user set explicitly. _typed is true while Octal came from typing rather than from bits.
    /// </summary>
    private UnixFileMode _known, _mode, _touched; private bool _typed;
    internal string Octal { get; private set; } = string.Empty;
    internal bool IsValid { get; private set; } = true;

    internal UnixPermissionModeDraft(Func<UnixFileMode, bool?> initial)
    {
        // Asks initial about each bit from 1 (OtherExecute) up to 2048 (SetUser); a null answer
        // leaves that bit unknown.
        for (var raw = 0; raw < 12; raw++) { var bit = (UnixFileMode)(1u << raw); ApplyBit(bit, initial(bit)); }
        SyncOctal();
    }

    /// <summary>
    /// Available only when all twelve bits are known, so Octal stays empty while any bit is
    /// unknown.
    /// </summary>
    internal UnixFileMode? Mode => (_known & All) == All ? _mode : null;
    internal bool? State(UnixFileMode bit) => (_known & bit) != 0 ? (_mode & bit) != 0 : null;

    internal void ChangeBit(UnixFileMode bit, bool? value)
    {
        ApplyBit(bit, value);
        _touched = value is null ? _touched & ~bit : _touched | bit; SyncOctal();
    }

    internal void EditOctal(string? text)
    {
        _typed = true; Octal = text ?? string.Empty;
        IsValid = UnixPermissions.TryParseOctal(Octal, out var parsed);
        if (!IsValid) { return; }
        _mode = parsed; _touched = _known = All;
    }

    internal bool TryGetChange(string visibleOctal, out ChangePermissionMode change)
    {
        change = new((ushort)_mode, (ushort)_touched);
        if ((visibleOctal ?? string.Empty) != Octal || !IsValid) return false; var valid = !_typed || UnixPermissions.TryParseOctal(visibleOctal, out var parsed) && parsed == _mode;
        return valid;
    }

    private void SyncOctal()
    {
        _typed = false; IsValid = true; Octal = Mode is { } mode ? UnixPermissions.Octal(mode) : string.Empty;
    }
    private void ApplyBit(UnixFileMode bit, bool? value)
    {
        _known = value is null ? _known & ~bit : _known | bit;
        _mode = value == true ? _mode | bit : _mode & ~bit;
    }
}
