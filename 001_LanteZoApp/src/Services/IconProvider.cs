using Avalonia.Media;
using LanteZo.Core.Verification;

namespace LanteZo.App.Services;

/// <summary>
/// The images the app draws beside items: here the marks of verification verdicts, drawn as
/// vector glyphs in the verdict's colour and made once per state.
/// </summary>
internal sealed class IconProvider
{
    private const string Check = "M2,8 L6,12 L14,3";
    private const string Seal = "M8,1 L14,4 L14,9 C14,12 11,14.5 8,15 C5,14.5 2,12 2,9 L2,4 Z M5,8 L7.5,10.5 L11.5,5.5";
    private const string Cross = "M3,3 L13,13 M13,3 L3,13";
    private const string Question = "M5,5 C5,2 11,2 11,5 C11,7.5 8,7.5 8,10 M8,13 L8,14";
    private const string Dash = "M3,8 L13,8";

    private readonly Dictionary<VerificationState, IImage> _marks = new();

    /// <summary>The mark of a verdict; null for a state that is drawn with no mark (not checked).</summary>
    internal IImage? VerificationMark(VerificationState state)
    {
        if (_marks.TryGetValue(state, out var known)) return known;
        (string? data, Color color) = state switch
        {
            VerificationState.Matches => (Check, Color.FromRgb(0x2E, 0x8B, 0x57)),
            VerificationState.SignatureGood => (Seal, Color.FromRgb(0x1E, 0x7F, 0x3C)),
            VerificationState.Differs or VerificationState.SignatureBad => (Cross, Color.FromRgb(0xC4, 0x2B, 0x1C)),
            VerificationState.Unreadable => (Dash, Color.FromRgb(0xC0, 0x7A, 0x00)),
            VerificationState.SignatureUnknownKey or VerificationState.SignatureUnchecked => (Question, Color.FromRgb(0xC0, 0x7A, 0x00)),
            _ => ((string?)null, default(Color)),
        };
        if (data is null) return null;
        var drawing = new GeometryDrawing
        {
            Geometry = Geometry.Parse(data),
            Pen = new Pen(new SolidColorBrush(color), 1.8, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
        };
        // A clear square of the full size keeps every mark on the same 16-unit grid.
        var image = new DrawingImage(new DrawingGroup
        {
            Children = { new GeometryDrawing { Geometry = new RectangleGeometry(new Avalonia.Rect(0, 0, 16, 16)), Brush = Brushes.Transparent }, drawing },
        });
        _marks[state] = image;
        return image;
    }
}
