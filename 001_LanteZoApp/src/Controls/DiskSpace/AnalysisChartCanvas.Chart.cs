/*
 * An immutable chart scene of rectangles, path shapes and clipped text labels is produced in two
 * ways: serialized as SVG XML to a caller's stream, or drawn by an Avalonia control. Both paths
 * paint the background first, then the shapes, then the texts. Colours travel through the scene as
 * strings and are parsed only at draw time. The palette helper maps category keys to fixed fill
 * colours and derives contrast-checked paint sets per theme palette, caching them per palette
 * instance. OKLab conversions back the lightening and mixing those paint sets rely on.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;

namespace LanteZo.App.Controls.DiskSpace;

/// <summary>
/// Width and Height are pixel sizes shared by the SVG viewBox and the control's background
/// rectangle; shapes are painted in array order, so later entries cover earlier ones, and texts go
/// over all shapes.
/// </summary>
internal sealed record AnalysisChartScene(int Width, int Height, string Background,
                                            ImmutableArray<AnalysisChartShape> Shapes,
                                            ImmutableArray<AnalysisChartText> Texts)
{
    internal static string XmlText(string value)
    {
        // XML 1.0 cannot represent NUL, most control characters or unpaired
        // surrogates. Such code units are written as literal, deterministic
        // ASCII escape text instead.
        var output = new System.Text.StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (System.Xml.XmlConvert.IsXmlChar(character))
            {
                output.Append(character);
            }
            else if (char.IsHighSurrogate(character) && index + 1 < value.Length &&
                     char.IsLowSurrogate(value[index + 1]))
            {
                output.Append(character);
                // The pre-increment consumes the low surrogate, so the next pass does not see it
                // again and escape it as unpaired.
                output.Append(value[++index]);
            }
            else
            {
                output.Append("\\u").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// The area limit is inclusive: 8000×8000 is exactly 64,000,000 and passes, but 8001×8000
    /// throws. Each side must also be within 960 to 16,384 wide and 720 to 16,384 high.
    /// </summary>
    internal static void ValidateSize(int width, int height)
    {
        if (width < 960 || height < 720 || width > 16384 || height > 16384 ||
            (long)width * height > 64_000_000)
            throw new ArgumentOutOfRangeException(nameof(width),
                "Choose dimensions from 960×720 up to 16,384 per side and 64 megapixels; " +
                "memory admission may require a smaller image.");
    }

    /// <summary>
    /// Writes UTF-8 without a BOM and leaves the stream open for the caller. Cancellation is
    /// checked before each shape and each text, so a cancelled export throws partway through the
    /// document.
    /// </summary>
    internal void WriteSvg(Stream output, CancellationToken cancellation)
    {
        // Invariant culture with up to eight optional decimals, so 12.5 gives "12.5" and 3.0 gives
        // "3" regardless of the user's locale.
        string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
        // CheckCharacters makes the writer throw on characters XML cannot hold, which is why label
        // text is routed through XmlText before writing.
        using var xml = System.Xml.XmlWriter.Create(output, new System.Xml.XmlWriterSettings
        {
            // Malformed UTF-16 is rejected instead of being silently replaced.
            Encoding = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true),
            CloseOutput = false, CheckCharacters = true
        });
        // Every element is put in the SVG namespace; the writer declares it on the root, and
        // nested elements inherit it.
        void Start(string name) => xml.WriteStartElement(name, "http://www.w3.org/2000/svg");
        void Attr(string name, string value) => xml.WriteAttributeString(name, value);
        void Box(Rect r) { Attr("x", N(r.X)); Attr("y", N(r.Y)); Attr("width", N(r.Width)); Attr("height", N(r.Height)); }

        Start("svg"); Attr("width", N(Width)); Attr("height", N(Height));
        Attr("viewBox", $"0 0 {Width} {Height}");
        // A full-canvas rectangle is written first so that every later shape is painted over the
        // background.
        Start("rect"); Box(new Rect(0, 0, Width, Height)); Attr("fill", Background); xml.WriteEndElement();
        foreach (var shape in Shapes)
        {
            cancellation.ThrowIfCancellationRequested();
            // A null Path means a plain rectangle from Bounds; otherwise only the path data is
            // written, and Bounds is not used.
            Start(shape.Path is null ? "rect" : "path");
            if (shape.Path is null) Box(shape.Bounds); else Attr("d", shape.Path);
            Attr("fill", shape.Fill); Attr("stroke", shape.Border); Attr("stroke-width", "1");
            if (shape.Dashed) Attr("stroke-dasharray", "3 2");
            xml.WriteEndElement();
        }
        for (var index = 0; index < Texts.Length; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var text = Texts[index];
            // Each text gets its own clip id (t0, t1, …), unique within this document, so every
            // label is cut to its own box.
            var clip = "t" + index.ToString(CultureInfo.InvariantCulture);
            Start("defs");
            Start("clipPath"); Attr("id", clip); Start("rect"); Box(text.Bounds); xml.WriteEndElement(); xml.WriteEndElement();
            xml.WriteEndElement();
            Start("text");
            Attr("x", N(text.Centered ? text.Bounds.Center.X : text.Bounds.X));
            // SVG y is the text baseline, so adding the font size pushes the glyphs into the box:
            // Bounds.Y 100 and Size 12 give y 112.
            Attr("y", N(text.Bounds.Y + text.Size));
            Attr("font-family", "sans-serif"); Attr("font-size", N(text.Size));
            if (text.Centered) Attr("text-anchor", "middle");
            Attr("fill", text.Color); Attr("clip-path", "url(#" + clip + ")");
            xml.WriteString(XmlText(text.Value));
            xml.WriteEndElement();
        }
        // Closes the root svg element; Flush is needed because CloseOutput is false, so disposal
        // alone does not close the stream.
        xml.WriteEndElement(); xml.Flush();
    }
}

internal sealed class AnalysisChartCanvas : Control
{
    private AnalysisChartScene scene;
    public AnalysisChartCanvas(AnalysisChartScene scene) => this.scene = scene;

    /// <summary>
    /// Mirrors WriteSvg's order. Brushes, pens and geometry are rebuilt from the colour and path
    /// strings on every render, so a string that Color.Parse or Geometry.Parse rejects throws here.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        context.FillRectangle(new SolidColorBrush(Color.Parse(scene.Background)),
                              new Rect(0, 0, scene.Width, scene.Height));
        foreach (var shape in scene.Shapes)
        {
            var fill = new SolidColorBrush(Color.Parse(shape.Fill));
            var border = new Pen(new SolidColorBrush(Color.Parse(shape.Border)),
                                 1, dashStyle: shape.Dashed ? new DashStyle([3, 2], 0) : null);
            if (shape.Path is null) context.DrawRectangle(fill, border, shape.Bounds);
            else context.DrawGeometry(fill, border, Geometry.Parse(shape.Path));
        }
        foreach (var text in scene.Texts)
        {
            var formatted = new FormattedText(text.Value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                              new Typeface(FontFamily.Default), text.Size,
                                              new SolidColorBrush(Color.Parse(text.Color)))
            {
                // On screen a label is limited to one line and trimmed with an ellipsis to the box
                // width, whereas the SVG export only clips it.
                MaxTextWidth = text.Bounds.Width,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = text.Centered ? TextAlignment.Center : TextAlignment.Left
            };
            // The clip is popped when the using variable is disposed at the end of each iteration,
            // so clips do not stack across labels.
            using var clip = context.PushClip(text.Bounds);
            context.DrawText(formatted, text.Bounds.TopLeft);
        }
    }
}

internal static class AnalysisChartPalette
{
    /// <summary>
    /// Keyed by palette object identity, so each theme palette instance has its own dictionary,
    /// which lives only as long as that palette. Plain keys and "tint:" keys share one dictionary,
    /// and the prefix keeps them apart. Each lookup locks the dictionary so concurrent callers can
    /// use it.
    /// </summary>
    private static readonly ConditionalWeakTable<ThemePalette, Dictionary<string, Paint>> Cache = new();
    private static readonly Dictionary<string, Color> Fills = new(StringComparer.Ordinal)
    {
        // Deliberately non-theme evidence hues.
        ["folder"] = Color.Parse("#5A5C81"), ["text"] = Color.Parse("#11B1DE"),
        ["code"] = Color.Parse("#2E7AE0"), ["image"] = Color.Parse("#A259BB"),
        ["audio"] = Color.Parse("#329B55"), ["video"] = Color.Parse("#7E3955"),
        ["archive"] = Color.Parse("#D2981D"), ["executable"] = Color.Parse("#D7682D"),
        ["document"] = Color.Parse("#868AF6"), ["other-type"] = Color.Parse("#8BAE6C"),
        ["depth-0"] = Color.Parse("#8CD1FE"), ["depth-1"] = Color.Parse("#82BADD"),
        ["depth-3"] = Color.Parse("#439FDB"), ["depth-6"] = Color.Parse("#3779C5"),
        ["depth-11"] = Color.Parse("#295999"), ["age-7"] = Color.Parse("#55C8A7"),
        ["age-30"] = Color.Parse("#34A8B5"), ["age-180"] = Color.Parse("#4986C9"),
        ["age-365"] = Color.Parse("#6B6AB7"), ["age-old"] = Color.Parse("#765795"),
        ["age-future"] = Color.Parse("#C3AD45"), ["growth-up"] = Color.Parse("#3478D5"),
        ["growth-down"] = Color.Parse("#E18533"), ["growth-added"] = Color.Parse("#2EA46D"),
        ["growth-removed"] = Color.Parse("#C55595"), ["growth-attribution"] = Color.Parse("#8A7FEE"),
        ["growth-moved"] = Color.Parse("#1AACC2"), ["growth-stable"] = Color.Parse("#9AAD94"),
        ["growth-unknown"] = Color.Parse("#C8B13F"), ["unknown"] = Color.Parse("#D1C3BD"),
        ["shared"] = Color.Parse("#9B8CAF"), ["directory-allocation"] = Color.Parse("#705A37"),
        ["other"] = Color.Parse("#707D77")
    };

    internal sealed record Paint(Color Fill, Color Text, Color Chip, Color Border, Color Focus,
                                 Color Mark, Color Light, Color Shade);

    /// <summary>
    /// Unknown keys fall back to the "other" colour instead of throwing.
    /// </summary>
    internal static Color FillOf(string key) => Fills.TryGetValue(key, out var color) ? color : Fills["other"];
    internal static Paint For(string key, ThemePalette palette)
    {
        var cached = Cache.GetOrCreateValue(palette);
        lock (cached)
        {
            if (cached.TryGetValue(key, out var hit)) return hit;
            var paint = Create(FillOf(key), palette); cached.Add(key, paint); return paint;
        }
    }
    internal static Paint Tint(string dominant, ThemePalette palette)
    {
        var cached = Cache.GetOrCreateValue(palette);
        var key = "tint:" + dominant;
        lock (cached)
        {
            if (cached.TryGetValue(key, out var hit)) return hit;
            // The tint is the midpoint in OKLab between the opaque panel colour and the category
            // fill.
            var paint = Create(OkLab.Mix(Panel(palette), FillOf(dominant), .5), palette);
            cached.Add(key, paint); return paint;
        }
    }
    /// <summary>
    /// Text is black or white, whichever contrasts more with the fill, with ties going to black.
    /// Chip is the fill shifted 0.07 OKLab lightness away from that text colour. Border keeps the
    /// text colour unless it fails the 3:1 set-off test and the opposite colour passes. Focus and
    /// Mark use the theme colours when they reach 3:1 against the panel, else black or white. Light
    /// and Shade are the fill at +0.05 and −0.06 lightness.
    /// </summary>
    private static Paint Create(Color fill, ThemePalette palette)
    {
        var panel = Panel(palette);
        bool SetsOff(Color candidate) => ThemeManager.Contrast(candidate, fill) >= 3 &&
            (ThemeManager.Contrast(candidate, panel) >= 3 || ThemeManager.Contrast(fill, panel) >= 3);
        var black = Colors.Black; var white = Colors.White;
        var on = ThemeManager.Contrast(black, fill) >= ThemeManager.Contrast(white, fill) ? black : white;
        var near = OkLab.Lighten(fill, on == black ? .07 : -.07);
        var opposite = on == black ? white : black;
        var chip = SetsOff(on) || !SetsOff(opposite) ? on : opposite;
        var ring = ThemeManager.Contrast(black, panel) >= ThemeManager.Contrast(white, panel) ? black : white;
        Color Ring(Color preferred) => ThemeManager.Contrast(preferred, panel) >= 3 ? preferred : ring;
        return new(fill, on, near, chip,
            Ring(Color.Parse(palette.FocusBorder)),
            Ring(Color.Parse(palette.TextMarked)), OkLab.Lighten(fill, .05), OkLab.Lighten(fill, -.06));
    }

    /// <summary>
    /// This result is the backdrop used by every panel contrast test in this class.
    /// </summary>
    internal static Color Panel(ThemePalette palette) =>
        ThemeManager.Opaque(Color.Parse(palette.Panel), Color.Parse(palette.Window));
    /// <summary>
    /// Keeps the preferred colour at a contrast of 4.5:1 or more; otherwise it returns black or
    /// white, whichever contrasts more with the background.
    /// </summary>
    internal static Color On(Color background, Color preferred) => ThemeManager.Contrast(preferred, background) >= 4.5
        ? preferred : (ThemeManager.Contrast(Colors.Black, background) >= ThemeManager.Contrast(Colors.White, background)
        ? Colors.Black : Colors.White);
    internal static class OkLab
    {
        /// <summary>
        /// Decodes sRGB bytes to linear light, applies the standard OKLab LMS matrix and cube root,
        /// then the Lab matrix. White maps to lightness of about 1 with a and b near 0.
        /// </summary>
        internal static (double Lightness, double A, double B) From(Color color)
        {
            var red = Linear(color.R); var green = Linear(color.G); var blue = Linear(color.B);
            var long_ = Math.Cbrt(.4122214708 * red + .5363325363 * green + .0514459929 * blue);
            var medium = Math.Cbrt(.2119034982 * red + .6806995451 * green + .1073969566 * blue);
            var short_ = Math.Cbrt(.0883024619 * red + .2817188376 * green + .6299787005 * blue);
            return (.2104542553 * long_ + .7936177850 * medium - .0040720468 * short_,
                    1.9779984951 * long_ - 2.4285922050 * medium + .4505937099 * short_,
                    .0259040371 * long_ + .7827717662 * medium - .8086757660 * short_);
        }
        internal static Color To(double lightness, double a, double b)
        {
            var long_ = lightness + .3963377774 * a + .2158037573 * b;
            var medium = lightness - .1055613458 * a - .0638541728 * b;
            var short_ = lightness - .0894841775 * a - 1.2914855480 * b;
            // Cubing reverses the cube root applied in From.
            long_ *= long_ * long_; medium *= medium * medium; short_ *= short_ * short_;
            return Color.FromRgb(
                Encode(4.0767416621 * long_ - 3.3077115913 * medium + .2309699292 * short_),
                Encode(-1.2684380046 * long_ + 2.6097574011 * medium - .3413193965 * short_),
                Encode(-.0041960863 * long_ - .7034186147 * medium + 1.7076147010 * short_));
        }
        // Shifts OKLab lightness while keeping the colour's a and b components.
        internal static Color Lighten(Color color, double step)
        {
            var (lightness, a, b) = From(color);
            // Lightness is clamped to 0..1, and channels that fall outside the gamut are clamped
            // later in Encode.
            return To(Math.Clamp(lightness + step, 0, 1), a, b);
        }

        // Linear interpolation between two colours in OKLab space.
        internal static Color Mix(Color from, Color to, double amount)
        {
            var A = From(from); var B = From(to);
            // An amount of 0 returns the first colour and 1 returns the second, within rounding.
            // Amounts outside 0..1 are not clamped and extrapolate.
            return To(A.Lightness + (B.Lightness - A.Lightness) * amount,
                      A.A + (B.A - A.A) * amount, A.B + (B.B - A.B) * amount);
        }

        private static double Linear(byte channel)
        {
            var value = channel / 255d;
            // This is the sRGB decoding curve; byte 128 gives 0.502, which decodes to about 0.216
            // linear.
            return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
        }

        private static byte Encode(double linear)
        {
            var value = Math.Clamp(linear, 0, 1);
            value = value <= .0031308 ? 12.92 * value : 1.055 * Math.Pow(value, 1 / 2.4) - .055;
            // Clamps, applies the sRGB encoding curve and rounds, so 0.216 linear returns to byte
            // 128.
            return (byte)Math.Round(value * 255);
        }
    }
}
