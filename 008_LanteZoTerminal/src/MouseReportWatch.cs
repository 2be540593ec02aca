using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Terminal.Gui.Drivers;

namespace LanteZo.Terminal;

// The console driver's ANSI response parser holds an incoming escape sequence and clears
// it when it matches nothing the parser knows. This proxy sits in the parser's held
// content and sees each candidate as it grows: a held legacy X10 mouse prefix starts the
// X10 filter's withholding, and a completed SGR report of the back or forward button is
// read back as a private key sequence, so those clicks reach the host as keys.
//
// When the held content does not have the expected shape, Install declines and the
// driver's parser behaves exactly as shipped.
internal partial class MouseReportWatch : DispatchProxy
{
    // Key sequences read in place of SGR back/forward button presses: "\e[9008~" and
    // "\e[9009~". Any other report of those buttons (a release or a drag) reads as
    // "\e[9000~".
    internal const int BackCode = 9008;
    internal const int ForwardCode = 9009;
    internal const int IgnoredCode = 9000;

    // Length bounds of a held candidate SGR report.
    private const int ShortestSgrReport = 9;
    /// <summary>
    /// The shortest report, "\e[&lt;0;1;1M", is 9 characters.
    /// </summary>
    private const int LongestSgrReport = 32;

    private object? _store;
    private MethodInfo? _length;
    private MethodInfo? _text;
    /// <summary>
    /// Cleared on every AddToHeld and ClearHeld, so a substitute never outlives the candidate that
    /// produced it.
    /// </summary>
    private string? _readsAs; // the report as it will be read, once a back/forward completes

    internal X10MouseReportFilter? Filter { get; set; }

    [GeneratedRegex(@"^\x1b\[<(\d{1,4});\d{1,5};\d{1,5}([Mm])$", RegexOptions.CultureInvariant)]
    private static partial Regex SgrReport();

    /// <summary>The sequence to read in place of a completed back/forward report, or
    /// null (let the driver decline) for anything else.</summary>
    internal static string? ExtraButtonReadsAs(string held)
    {
        var match = SgrReport().Match(held);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var p)) return null;
        // Example: 132 (128 plus shift) gives 128. 161 (129 plus motion) gives 129, and the motion
        // bit then makes it IgnoredCode.
        var low = p & ~0x3C; // drop the shift/meta/control bits (4/8/16) and the motion bit (32)
        if (low is not (128 or 129)) return null;
        // Only a press ('M' without the motion bit) becomes a key. A release or drag of these
        // buttons still reads as IgnoredCode, so the parser does not decline it.
        var button = match.Groups[2].Value == "M" && (p & 0x20) == 0
            ? low == 128 ? BackCode : ForwardCode
            : IgnoredCode;
        return "\x1b[" + button.ToString(CultureInfo.InvariantCulture) + "~";
    }

    /// <summary>Puts the watch in the console driver's AnsiResponseParser. False, leaving
    /// the parser untouched, when its held content does not have the expected shape.</summary>
    internal static bool Install(IAnsiResponseParser parser, X10MouseReportFilter? filter)
    {
        try
        {
            // DeclaredOnly finds the field only on the type that declares it, so each base type is
            // searched in turn.
            for (var type = parser.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField("_heldContent",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field is null) continue;
                var current = field.GetValue(parser);
                // A second Install only swaps the filter, so proxies never wrap proxies.
                if (current is MouseReportWatch existing) { existing.Filter = filter; return true; }
                var storeType = field.FieldType;
                // DispatchProxy.Create accepts only an interface type.
                if (current is null || !storeType.IsInterface) return false;
                var length = storeType.GetProperty("Length")?.GetMethod;
                var text = storeType.GetMethod("HeldToString", Type.EmptyTypes);
                // Every check finishes before the field is written, so a decline leaves the parser
                // unchanged.
                if (length?.ReturnType != typeof(int) || text?.ReturnType != typeof(string)) return false;
                var watch = (MouseReportWatch)Create(storeType, typeof(MouseReportWatch))!;
                watch._store = current;
                watch._length = length;
                watch._text = text;
                watch.Filter = filter;
                field.SetValue(parser, watch);
                return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or NotSupportedException or MemberAccessException or TypeLoadException)
        {
            return false;
        }
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);
        // While a back/forward report is pending, the parser reads the key sequence instead of the
        // stored text.
        if (_readsAs is not null && targetMethod.Name == "HeldToString") return _readsAs;
        // DoNotWrapExceptions lets the store's exceptions reach the parser as thrown, not as
        // TargetInvocationException.
        var result = targetMethod.Invoke(_store, BindingFlags.DoNotWrapExceptions, null, args, null);
        if (targetMethod.Name == "ClearHeld") _readsAs = null;
        else if (targetMethod.Name == "AddToHeld")
        {
            _readsAs = null;
            // Read after the add, so each step sees the grown candidate.
            var length = _length!.Invoke(_store, null) is int n ? n : 0;
            if (length == LegacyKeyPattern.X10MousePrefix.Length)
            {
                var filter = Filter;
                if (filter is not null && _text!.Invoke(_store, null) is string opening &&
                    opening == LegacyKeyPattern.X10MousePrefix) filter.Begin();
            }
            else if (length is >= ShortestSgrReport and <= LongestSgrReport &&
                     _text!.Invoke(_store, null) is string held
                     && held[^1] is 'M' or 'm')
            {
                _readsAs = ExtraButtonReadsAs(held);
            }
        }
        return result;
    }
}
