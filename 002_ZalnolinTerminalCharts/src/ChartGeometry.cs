using Zalnolin.Terminal.Indicators;

namespace Zalnolin.Terminal.Charts;

/// <summary>
/// One Chart Line — a trade level on the chart: the open position's SL or TP, or a pending
/// order's price. Drawn as a coloured line tracking <see cref="Price"/>; when
/// <see cref="Draggable"/> the user drags it to a new price and the chart reports the drop so
/// the app modifies the position or order.
/// </summary>
public sealed record TradeLine(string Key, TradeLineKind Kind, long Ticket, bool IsOrder,
    bool IsBuy, double Price, string Label, bool Draggable);

/// <summary>A one Chart Line drag-and-drop: the line and the chart price it was dropped at.</summary>
public sealed record TradeLineDrag(TradeLine Line, double Price, bool Sending);

/// <summary>
/// Pixel ⇄ (time, price) geometry shared by the renderer, the pointer and live-drawing
/// gestures. Time is continuous: it maps to a fractional <c>ChartModel.IndexOfTime</c> index
/// through whichever bar series is showing, so a stored point resolves to the pixel through
/// the active series and a dropped pixel resolves back to a point on it.
/// </summary>
public static class ChartGeometry
{
    /// <summary>Hit radius in pixels for grabbing an object or handle.</summary>
    public const float HitTolerance = 6f;

    /// <summary>Fractional index of a timestamp through the shown series (canonical edge rule,
    /// <see cref="ChartModel.IndexOfTime"/>).</summary>
    public static double IndexOfTime(ChartSeries s, long t)
    {
        var bars = s.Bars; int n = bars.Count;
        if (n == 0) return 0;
        // Timeframe in milliseconds, floored at 1 so a zero or negative timeframe never divides by
        // zero.
        long tf = Math.Max(1L, s.TimeframeMinutes * 60_000L);
        // Before the first bar or after the last, time extrapolates in whole-timeframe steps,
        // giving a negative or past-the-end index; e.g. on a 5-minute series, 10 minutes before
        // bar 0 gives -2.
        if (t <= bars[0].Time) return (t - bars[0].Time) / (double)tf;
        if (t >= bars[n - 1].Time) return (n - 1) + (t - bars[n - 1].Time) / (double)tf;
        int lo = 0, hi = n - 1;
        // Binary search keeps bars[lo].Time <= t < bars[hi].Time, with lo and hi adjacent on exit.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (bars[mid].Time <= t) lo = mid; else hi = mid;
        }
        // Between two bars the fraction uses their actual gap, not the timeframe, so a weekend gap
        // still maps between adjacent indices; equal timestamps give the lower index.
        long span = bars[hi].Time - bars[lo].Time;
        return lo + (span <= 0 ? 0 : (t - bars[lo].Time) / (double)span);
    }

    /// <summary>Timestamp at shown-series index (the inverse mapping, extrapolating at the
    /// ends by whole bars).</summary>
    public static long TimeOfIndex(ChartSeries s, double index)
    {
        var bars = s.Bars; int n = bars.Count;
        if (n == 0) return 0;
        // Rounds to the nearest bar, so a pixel between bars resolves to a bar's own time rather
        // than an interpolated one.
        long i = (long)Math.Round(index);
        long tf = Math.Max(1L, s.TimeframeMinutes * 60_000L);
        if (i < 0) return bars[0].Time + i * tf;
        // Past the last bar, each whole index adds one timeframe, mirroring the extrapolation in
        // IndexOfTime.
        if (i > n - 1) return bars[n - 1].Time + (i - (n - 1)) * tf;
        return bars[(int)i].Time;
    }
    public static float X(ChartModel m, float plotRight, long time)
    {
        var s = m.Series;           // nothing shown → nothing anchors at this x
        return s == null ? 0 : m.XAt(IndexOfTime(s, time), plotRight);
    }

    public static (float X, float Y) Pixel(ChartModel m, ChartRenderer.ChartLayout l, ChartPoint p) =>
        (X(m, l.PlotRight, p.Time), l.Main.Y(p.Price));

    /// <summary>The chart point at a pixel (exact inverse of <see cref="Pixel"/>).</summary>
    public static ChartPoint PointAt(ChartModel m, ChartRenderer.ChartLayout l, float x, float y)
    {
        var s = m.Series;
        return s == null ? default
            : new ChartPoint(TimeOfIndex(s, m.IndexAt(x, l.PlotRight)), l.Main.ValueAt(y));
    }

    public static ObjectHit? HitObject(ChartModel m, ChartRenderer.ChartLayout l, float x, float y)
    {
        // The 4 px below the main pane allows a grab just under its bottom edge.
        if (m.Series == null || x > l.PlotRight || y > l.Main.Bottom + 4) return null;
        var sel = m.SelectedObject;
        if (sel != null)
        {
            // The selected object's handles are tested first, with a 7 px box, so a handle sitting
            // on another object's body still grabs the handle.
            for (int h = 0; h < sel.Handles; h++)
            {
                var (hx, hy) = HandlePixel(m, l, sel, h);
                if (Math.Abs(hx - x) <= 7 && Math.Abs(hy - y) <= 7) return new ObjectHit(sel.Id, h);
            }
        }
        // Scans from last to first so the object drawn on top wins.
        for (int i = m.Objects.Count - 1; i >= 0; i--)
            if (HitsBody(m, l, m.Objects[i], x, y)) return new ObjectHit(m.Objects[i].Id, -1);
        return null;
    }

    /// <summary>Where handle <paramref name="h"/> of <paramref name="o"/> is on screen.
    /// Open-ended lines are drawn with their handle pinned at a fixed spot along the line, so the
    /// dot sits where the line is — not where the click landed, which on a horizontal line is
    /// anywhere along it.</summary>
    public static (float X, float Y) HandlePixel(ChartModel m, ChartRenderer.ChartLayout l,
                                                 ChartObject o, int h)
    {
        var p = o.Handle(h);
        return o.Kind switch
        {
            ObjectKind.HorizontalLine => (40f, l.Main.Y(p.Price)),
            ObjectKind.VerticalLine => (X(m, l.PlotRight, p.Time), l.Main.Top + 20),
            _ => Pixel(m, l, p),
        };
    }

    private static bool HitsBody(ChartModel m, ChartRenderer.ChartLayout l, ChartObject o, float x, float y)
    {
        var (ax, ay) = Pixel(m, l, o.A);
        var (bx, by) = Pixel(m, l, o.B);
        switch (o.Kind)
        {
            case ObjectKind.HorizontalLine: return Math.Abs(y - ay) <= HitTolerance;
            case ObjectKind.VerticalLine: return Math.Abs(x - ax) <= HitTolerance;
            case ObjectKind.TrendLine: return SegmentDistance(x, y, ax, ay, bx, by) <= HitTolerance;
            case ObjectKind.Channel:
                var (offX, offY) = ChannelOffsetLine(m, l, o);
                return SegmentDistance(x, y, ax, ay, bx, by) <= HitTolerance
                    || SegmentDistance(x, y, ax + offX, ay + offY, bx + offX, by + offY) <= HitTolerance;
            case ObjectKind.Rectangle:
                float rx = Math.Min(ax, bx), rxMax = Math.Max(ax, bx);
                float ry = Math.Min(ay, by), ryMax = Math.Max(ay, by);
                return x >= rx - HitTolerance && x <= rxMax + HitTolerance
                    && y >= ry - HitTolerance && y <= ryMax + HitTolerance;
            case ObjectKind.Fibonacci:
                // Extended levels run to the right edge of the plot, so hit the whole part the
                // user interacts with: the rays to the right of the anchor and the anchor line.
                float fxLeft = Math.Min(ax, bx), fxRight = Math.Max(Math.Max(ax, bx), l.PlotRight);
                // The right edge is not widened by the tolerance because the levels stop at the
                // plot edge.
                if (x < fxLeft - HitTolerance || x > fxRight) return false;
                foreach (double level in ChartObject.FibLevels)
                    if (Math.Abs(y - l.Main.Y(o.B.Price + (o.A.Price - o.B.Price) * level)) <= HitTolerance) return true;
                return SegmentDistance(x, y, ax, ay, bx, by) <= HitTolerance;
            case ObjectKind.ArrowUp:
            case ObjectKind.ArrowDown:
                return Math.Abs(x - ax) <= 9 && Math.Abs(y - ay) <= 12;
            default: // text labels: drawn at A, about 7 px per letter
                return x >= ax - 4 && x <= ax + Math.Max(40, o.Text.Length * 7)
                    && y >= ay - 14 && y <= ay + 4;
        }
    }

    /// <summary>Anchor point of the third channel line (A→B line offset toward C).</summary>
    public static (float X, float Y) ChannelOffsetLine(ChartModel m, ChartRenderer.ChartLayout l, ChartObject o)
    {
        var (ax, ay) = Pixel(m, l, o.A);
        var (bx, by) = Pixel(m, l, o.B);
        var (cx, cy) = Pixel(m, l, o.C);
        // When A and B share almost the same x the slope is undefined, so A's y is used instead.
        float yOnAb = Math.Abs(bx - ax) < 0.5f ? ay
            : ay + (by - ay) * (cx - ax) / (bx - ax);
        // The offset is purely vertical: the third line is A→B shifted by C's vertical distance
        // from the A→B line at C's x.
        return (0f, cy - yOnAb);
    }

    public static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
        // t is the projection of the point onto A→B, clamped to the segment; a segment of
        // near-zero length collapses to point A.
        float t = len2 < 1e-6f ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0, 1);
        float qx = ax + t * dx - px, qy = ay + t * dy - py;
        return MathF.Sqrt(qx * qx + qy * qy);
    }

    /// <summary>The draggable one-Chart-Line under the pointer, or null — a non-draggable line
    /// never grabs; the nearest draggable one (5 px tolerance) does.</summary>
    public static TradeLine HitTradeLine(ChartModel m, ChartRenderer.ChartLayout l, float x, float y)
    {
        // Unlike objects, trade lines can be grabbed up to the full layout width, beyond the
        // plot's right edge.
        if (x > l.Width || y > l.Main.Bottom + 4) return null;
        // Starting bestDist at 5 sets the grab tolerance; <= lets a later line at an equal
        // distance take over.
        TradeLine best = null; float bestDist = 5f;
        foreach (var line in m.TradeLines)
        {
            if (!line.Draggable) continue;
            float d = Math.Abs(l.Main.Y(line.Price) - y);
            if (d <= bestDist) { best = line; bestDist = d; }
        }
        return best;
    }
}
