/*
 * Lays out and paints two disk-usage charts on top of AnalysisChartControl, each turning
 * AnalysisTreeItem rows into a flat list of Part records that the overridden members use for hit
 * testing, filling and outlining. The treemap splits rectangles in proportion to item values, then
 * deepens the largest open tiles first through a priority queue, asking DisplayRows for children
 * until about five thousand parts exist. The sunburst gives each item an angular share of its
 * parent's arc and recurses at most three levels below the root, deriving ring radii from depth. A
 * helper class builds rounded-rectangle path strings, and two records carry shape and text data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Controls.DiskSpace;

/// <summary>Painted disk-analysis treemap with nested tiles.</summary>
public sealed class TreemapControl : AnalysisChartControl
{
    /// <summary>
    /// Children are not tiled into an inner rectangle narrower or shorter than this.
    /// </summary>
    internal const double MinimumTileSide = 4;
    protected override string ViewName => "Treemap";

    protected override ImmutableArray<Part> Layout(ImmutableArray<AnalysisTreeItem> rows, Rect bounds, UInt128 total)
    {
        // parts and items stay parallel, so the item at an index always belongs to the part at
        // that index; the queue stores those indices.
        var parts = ImmutableArray.CreateBuilder<Part>();
        var items = new List<AnalysisTreeItem>();
        // Priorities are negated areas, so the min-heap dequeues the largest open tile first and
        // detail goes to the biggest tiles before the budget runs out.
        var open = new PriorityQueue<int, double>();
        TileChildren(rows, bounds, total, 0, ref parts, ref items, open);
        // Stops at 4999 parts; each DisplayRows request is also capped at 512 and at the room left
        // under 5000.
        while (parts.Count < 4999 && open.TryDequeue(out var index, out _))
        {
            var part = parts[index];
            var item = items[index];
            // Use one title strip plus three-point inset on nested tiles. Protect those
            // strips from child tiling, then pad sibling seams at the final leaf level.
            var branch = part.Bounds.Width >= 100 && part.Bounds.Height >= TileLabelHeight + 40;
            var inner = branch
                ? new Rect(part.Bounds.X + 3, part.Bounds.Y + TileLabelHeight, part.Bounds.Width - 6, part.Bounds.Height - TileLabelHeight - 3)
                : part.Bounds.Deflate(2);
            if (inner.Width < MinimumTileSide || inner.Height < MinimumTileSide)
                continue;
            // The third argument is 16 square units as a share of the inner area; for a 100 by 80
            // inner rectangle it is 16/8000 = 0.002.
            var children = DisplayRows(item.Key, item.Value, 16d / Math.Max(1, inner.Width * inner.Height), Math.Min(512, 5000 - parts.Count));
            if (children.Length == 0)
                continue;
            // A tile is marked as a branch only once it has children; Band records whether the
            // title-strip layout was used.
            parts[index] = part with { Branch = true, Band = branch };
            // Children fill the inner rectangle against the parent's own value, and eligible new
            // children join the same queue.
            TileChildren(children, inner, item.Value, part.Depth + 1, ref parts, ref items, open);
        }
        return parts.ToImmutable();
    }

    protected override bool Contains(Part part, Point point) => part.Bounds.Contains(point);

    /// <summary>
    /// Deflating by half a unit on each side leaves a one-unit seam between adjacent tiles.
    /// </summary>
    protected override void DrawPart(DrawingContext context, Part part, IBrush fill, IPen border)
        => context.DrawRectangle(fill, border, part.Bounds.Deflate(.5));

    protected override void DrawOutline(DrawingContext context, Part part, IPen pen, double inset)
    {
        var bounds = part.Bounds.Deflate(inset + .5);
        // The outline is skipped when the inset rectangle would be 2 units or thinner.
        if (bounds.Width > 2 && bounds.Height > 2)
            context.DrawRectangle(null, pen, bounds);
    }

    /// <summary>
    /// Appends tiles for one sibling group, then queues each new tile that has no Members, is not
    /// Synthetic and is at least 12 by 12.
    /// </summary>
    private static void TileChildren(ImmutableArray<AnalysisTreeItem> siblings, Rect container, UInt128 sum,
        int depth, ref ImmutableArray<Part>.Builder parts, ref List<AnalysisTreeItem> items, PriorityQueue<int, double> open)
    {
        var first = parts.Count;
        Squarify(siblings, 0, siblings.Length, container, sum, depth, ref parts, ref items);
        for (var index = first; index < parts.Count; index++)
        {
            var item = items[index];
            var bounds = parts[index].Bounds;
            if (item.Members.Length == 0 && !item.Synthetic && bounds.Width >= 12 && bounds.Height >= 12)
                open.Enqueue(index, -(bounds.Width * bounds.Height));
        }
    }

    /// <summary>
    /// Recursive binary split: leading siblings up to half the subtotal take one side, the rest
    /// take the other, each sized by its share and cut across the longer axis.
    /// </summary>
    private static void Squarify(ImmutableArray<AnalysisTreeItem> siblings, int start, int count, Rect area,
        UInt128 subtotal, int depth, ref ImmutableArray<Part>.Builder parts, ref List<AnalysisTreeItem> items)
    {
        // A zero total yields no tiles, so zero-valued items get no rectangle.
        if (count == 0 || subtotal == 0)
            return;
        if (count == 1)
        {
            parts.Add(new Part(siblings[start].Key, area, 0, 0, depth, false, false));
            items.Add(siblings[start]);
            return;
        }
        // Example: values 50, 30, 20 with subtotal 100 stop at take 1 with cut 50, giving the
        // first item half the width; 30 and 20 then split 0.6 to 0.4. At least one sibling always
        // remains for the second side.
        var take = 1;
        var cut = siblings[start].Value;
        while (take < count - 1 && cut < subtotal / 2)
            cut = checked(cut + siblings[start + take++].Value);
        var split = (double)cut / (double)subtotal;
        if (area.Width >= area.Height)
        {
            var width = area.Width * split;
            Squarify(siblings, start, take, new Rect(area.X, area.Y, width, area.Height), cut, depth, ref parts, ref items);
            Squarify(siblings, start + take, count - take, new Rect(area.X + width, area.Y, area.Width - width, area.Height), subtotal - cut, depth, ref parts, ref items);
        }
        else
        {
            var height = area.Height * split;
            Squarify(siblings, start, take, new Rect(area.X, area.Y, area.Width, height), cut, depth, ref parts, ref items);
            Squarify(siblings, start + take, count - take, new Rect(area.X, area.Y + height, area.Width, area.Height - height), subtotal - cut, depth, ref parts, ref items);
        }
    }
}

/// <summary>Strict radial space map: each ring is one filesystem level.</summary>
public sealed class SunburstControl : AnalysisChartControl
{
    protected override string ViewName => "Sunburst";

    protected override ImmutableArray<Part> Layout(ImmutableArray<AnalysisTreeItem> rows, Rect bounds, UInt128 total)
    {
        var parts = ImmutableArray.CreateBuilder<Part>();
        // Starting at minus half pi points straight up on Avalonia's downward y axis.
        LayoutRing(rows, total, -Math.PI / 2, Math.PI * 2, 0, bounds, ref parts);
        return parts.ToImmutable();
    }

    protected override bool Contains(Part part, Point point)
    {
        var center = part.Bounds.Center;
        var delta = point - center;
        var radius = Math.Min(part.Bounds.Width, part.Bounds.Height) / 2;
        var distance = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        var ring = SunburstRing;
        // The ring for depth d runs from radius times SunburstHoleRatio plus d rings to plus d+1
        // rings.
        if (distance < radius * (SunburstHoleRatio + part.Depth * ring) || distance > radius * (SunburstHoleRatio + (part.Depth + 1) * ring))
            return false;
        // Atan2 returns minus pi to pi, so the angle is lifted by full turns until not below
        // Start; with Start at minus pi/2, a point at minus 3pi/4 becomes 5pi/4, inside a full
        // sweep ending at 3pi/2.
        var angle = Math.Atan2(delta.Y, delta.X);
        while (angle < part.Start) angle += Math.PI * 2;
        return angle <= part.Start + part.Sweep;
    }

    protected override void DrawPart(DrawingContext context, Part part, IBrush fill, IPen border)
    {
        if (Arc(part, 0) is { } geometry)
            context.DrawGeometry(fill, border, geometry);
    }

    protected override void DrawOutline(DrawingContext context, Part part, IPen pen, double inset)
    {
        if (Arc(part, inset) is { } geometry)
            context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Builds the part's annular sector shrunk by inset on every side, or null when nothing would
    /// remain to draw.
    /// </summary>
    private StreamGeometry? Arc(Part part, double inset)
    {
        var bounds = part.Bounds;
        var radius = Math.Min(bounds.Width, bounds.Height) / 2;
        var ring = SunburstRing;
        var outer = radius * (SunburstHoleRatio + (part.Depth + 1) * ring) - inset;
        var inner = radius * (SunburstHoleRatio + part.Depth * ring) + inset;
        if (outer - inner < 1)
            return null;
        // An arc ending on its own start point draws nothing, so a full turn is trimmed slightly.
        var sweep = Math.Min(part.Sweep, Math.PI * 2 - .000001);
        var start = part.Start;
        if (inset > 0 && sweep < Math.PI * 2 - .001)
        {
            // Converts the linear inset to an angle via arc length over the inner radius, floored
            // at 1 against division by zero; full turns skip this as they have no side edges.
            var angularInset = inset / Math.Max(1, inner);
            if (sweep <= angularInset * 2)
                return null;
            start += angularInset;
            sweep -= angularInset * 2;
        }
        var end = start + sweep;
        Point At(double angle, double distance) => bounds.Center + new Vector(Math.Cos(angle) * distance, Math.Sin(angle) * distance);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(At(start, outer), true);
            // The large-arc flag is set past half a turn; outer edge clockwise, inner edge back
            // counterclockwise, closing one ring segment.
            g.ArcTo(At(end, outer), new Size(outer, outer), 0, sweep > Math.PI, SweepDirection.Clockwise);
            g.LineTo(At(end, inner), true);
            g.ArcTo(At(start, inner), new Size(inner, inner), 0, sweep > Math.PI, SweepDirection.CounterClockwise);
            g.EndFigure(true);
        }
        return geometry;
    }

    private void LayoutRing(ImmutableArray<AnalysisTreeItem> siblings, UInt128 sum, double start, double arc, int depth,
        Rect bounds, ref ImmutableArray<Part>.Builder parts)
    {
        var first = parts.Count;
        var angle = start;
        foreach (var item in siblings)
        {
            // Each sibling's sweep is its share of the parent's arc; a zero sum gives zero sweeps.
            var sweep = sum == 0 ? 0 : arc * (double)item.Value / (double)sum;
            parts.Add(new Part(item.Key, bounds, angle, sweep, depth, false, false));
            angle += sweep;
        }
        // Captured before recursing, since recursive calls append descendants after this group;
        // index minus first maps a part back to its sibling.
        var last = parts.Count;
        // depth below 3 limits the chart to four rings.
        for (var index = first; index < last && depth < 3; index++)
        {
            var part = parts[index];
            var item = siblings[index - first];
            if (item.Members.Length != 0 || item.Synthetic)
                continue;
            // Approximates the sector's arc length at the full chart radius, so DisplayRows
            // receives three units as a share of it.
            var pixels = part.Sweep * Math.Min(bounds.Width, bounds.Height) / 2;
            var children = DisplayRows(item.Key, item.Value, 3d / Math.Max(1, pixels), Math.Min(512, 5000 - parts.Count));
            if (children.Length > 0)
                LayoutRing(children, item.Value, part.Start, part.Sweep, depth + 1, bounds, ref parts);
        }
    }
}

internal static class AnalysisChartChips
{
    /// <summary>
    /// Returns SVG-style path data for a rounded rectangle, clockwise from the top edge; the radius
    /// is clamped to half the shorter side, so radius 10 on a 12-high rectangle becomes 6.
    /// </summary>
    internal static string RoundedChip(Rect r, double radius)
    {
        var rr = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        return $"M{F(r.X + rr)},{F(r.Y)} H{F(r.Right - rr)} A{F(rr)},{F(rr)} 0 0 1 {F(r.Right)},{F(r.Y + rr)} V{F(r.Bottom - rr)} " +
               $"A{F(rr)},{F(rr)} 0 0 1 {F(r.Right - rr)},{F(r.Bottom)} H{F(r.X + rr)} A{F(rr)},{F(rr)} 0 0 1 {F(r.X)},{F(r.Bottom - rr)} V{F(r.Y + rr)} " +
               $"A{F(rr)},{F(rr)} 0 0 1 {F(r.X + rr)},{F(r.Y)} Z";
    }
    /// <summary>
    /// Invariant culture keeps a point as decimal separator; 1.23456 becomes "1.235" and 3 becomes
    /// "3".
    /// </summary>
    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

internal sealed record AnalysisChartShape(Rect Bounds, string Path, string Fill, string? Border, bool Dashed);
internal sealed record AnalysisChartText(string Value, Rect Bounds, string Color, double Size, bool Centered = false);
