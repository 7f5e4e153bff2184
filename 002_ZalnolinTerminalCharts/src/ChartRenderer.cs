/*
 * Draws a price chart onto a SkiaSharp canvas in two layers: a static layer (background, grid,
 * axes, volumes, bars, overlay and sub-pane indicators) recorded once into an SKPicture and
 * replayed while its cache key holds, and a live layer (bid/ask lines, trade lines, drawn objects,
 * crosshair and legends) drawn fresh on every call. Render first runs Layout, which recomputes
 * indicator outputs only when the series, theme or indicator set changes, then fits the price
 * range of the main pane and sizes one stacked sub-pane per non-overlay indicator. The resulting
 * ChartLayout carries the pane scales, visible bar range and fonts that every drawing method
 * reads. Indicator outputs live in a reference-keyed dictionary shared by Layout, the static layer
 * and the legends.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using SkiaSharp;
using Zalnolin.Terminal.Indicators;

namespace Zalnolin.Terminal.Charts;

/// <summary>
/// Draws a ChartModel using cached indicator outputs and a picture-cached static layer.
/// </summary>
public sealed class ChartRenderer : System.IDisposable
{
    public const float TimeAxisHeight = 22f;
    private const float PaneGap = 1f;
    /// <summary>
    /// Indicator results keyed by the config object's identity, not by value equality, so two
    /// configs with equal settings still get separate entries; filled only in Layout and read by
    /// the drawing and legend code.
    /// </summary>
    private readonly Dictionary<IndicatorConfig, IndicatorOutput> _outputs = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// These three fields record which series reference, bar count and theme reference the cached
    /// outputs were computed for; a change in any of them forces a full recompute in Layout.
    /// </summary>
    private ChartSeries? _outputsFor;
    private int _outputsCount = -1;
    private ChartTheme? _outputsTheme;
    /// <summary>
    /// Recorded static layer; replayed on each Render until the cache key changes, and rebuilt
    /// otherwise.
    /// </summary>
    private SKPicture? _cache;
    private CacheKey _cacheKey;
    /// <summary>
    /// Layout from the most recent Render; it owns two SKFont instances that are disposed at the
    /// start of the next Render.
    /// </summary>
    public ChartLayout LastLayout { get; private set; }

    /// <summary>
    /// Candidate label spacings for the time axis in milliseconds, ascending; NiceTimeStep returns
    /// the first one that is wide enough, and the largest one when none is.
    /// </summary>
    private static readonly long[] TimeSteps =
    {
        60_000L, 120_000L, 300_000L, 600_000L, 900_000L, 1_800_000L, 3_600_000L, 7_200_000L, 10_800_000L,
        14_400_000L, 21_600_000L, 28_800_000L, 43_200_000L, 86_400_000L, 172_800_000L, 604_800_000L,
        1_209_600_000L, 2_592_000_000L, 5_184_000_000L, 7_776_000_000L, 15_552_000_000L, 31_104_000_000L,
        62_208_000_000L, 155_520_000_000L,
    };

    private static readonly string[] Months =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>
    /// Layout must run before the cache check because the key includes the main pane's fitted
    /// Lo/Hi, so a rescale caused by new data or a scroll also invalidates the picture.
    /// </summary>
    public void Render(SKCanvas canvas, ChartModel model, ChartTheme theme, float width, float height)
    {
        // The new fonts are created before the old ones are freed, so LastLayout never points at
        // disposed fonts during the swap.
        var layout = Layout(model, theme, width, height);
        // Each layout makes its own fonts; the last one's are freed once it is replaced.
        LastLayout?.Font.Dispose();
        LastLayout?.Bold.Dispose();
        LastLayout = layout;
        // CacheKey is a record struct, so the comparison below checks every field; a change in
        // model id, content version, size, main price range or theme name triggers a rebuild.
        var key = new CacheKey(model.Id, model.ContentVersion, width, height, layout.Main.Lo, layout.Main.Hi,
            theme.Name);
        // The old picture is disposed before being replaced; the recorder only spans this block,
        // and EndRecording hands the finished picture to _cache.
        if (_cache is null || key != _cacheKey)
        {
            _cache?.Dispose();
            using var recorder = new SKPictureRecorder();
            var sk = recorder.BeginRecording(new SKRect(0, 0, width, height));
            DrawStatic(sk, model, theme, layout);
            _cache = recorder.EndRecording();
            _cacheKey = key;
            CacheBuilds++;
        }

        // The live layer is drawn over the replayed picture, so quote lines, trade lines and the
        // crosshair always sit on top of bars and indicators.
        canvas.DrawPicture(_cache);
        DrawLive(canvas, model, theme, layout);
    }

    /// <summary>
    /// Counts picture rebuilds, which makes it easy to check that repeated renders with the same
    /// key reuse the cache.
    /// </summary>
    public int CacheBuilds { get; private set; }

    /// <summary>
    /// Only the cached picture is freed here; the fonts held by LastLayout are not disposed by this
    /// method.
    /// </summary>
    public void Dispose()
    {
        _cache?.Dispose();
        _cache = null;
    }

    // ---- Layout ---------------------------------------------------------

    private ChartLayout Layout(ChartModel m, ChartTheme t, float w, float h)
    {
        // Indicator outputs are recomputed as a whole: any change in series identity, bar count,
        // theme identity, indicator count, or the arrival of an indicator not yet in the
        // dictionary clears and refills every entry.
        var series = m.Series;
        if (!ReferenceEquals(series, _outputsFor) || series?.Count != _outputsCount ||
            !ReferenceEquals(t, _outputsTheme) || _outputs.Keys.Count != m.Indicators.Count ||
            m.Indicators.Any(i => !_outputs.ContainsKey(i)))
        {
            _outputs.Clear();
            // With no series yet each indicator gets an empty output, so the panes below still
            // find one.
            foreach (var ind in m.Indicators)
                _outputs[ind] = IndicatorOutput.Compute(ind, series?.Bars ?? [], t, series?.Digits ?? 2);
            _outputsFor = series;
            _outputsCount = series?.Count ?? -1;
            _outputsTheme = t;
        }

        // Fresh fonts are created on each call and handed to the returned layout, which owns them
        // until the next Render disposes them.
        var font = new SKFont(t.Typeface, t.FontSize)
        { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
        var bold = new SKFont(t.TypefaceBold, t.FontSize)
        { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
        var digits = series?.Digits ?? 2;
        // The price axis is sized from a sample label at 1.2 times the highest high, or 1000 with
        // no bars, so it leaves room for prices somewhat above the current maximum; e.g. a high of
        // 1.2345 with 4 digits gives the sample "1.4814".
        var maxP = series is { Count: > 0 } ? series.Bars.Max(b => b.High) * 1.2 : 1000;
        var sample = maxP.ToString("F" + digits, CultureInfo.InvariantCulture);
        // The axis is at least 58 px wide; otherwise it is the measured sample plus 18 px of
        // padding, and plotRight is floored so the axis line lands on whole pixels.
        var axisW = MathF.Max(58f, Measure(font, sample) + 18f);
        var plotRight = MathF.Floor(w - axisW);
        var timeTop = MathF.Floor(h - TimeAxisHeight);
        // First and last are inclusive visible bar indices; every scan and draw loop below runs
        // from first to last.
        var (first, last) = m.Visible(0f, plotRight);

        var subs = m.Indicators.Where(i => !i.IsOverlay).ToList();
        // One sub-pane takes 24% of the height above the time axis and several take 20% each,
        // never less than 64 px; e.g. timeTop 600 with one pane gives floor(144) = 144.
        var subH = subs.Count == 0
            ? 0f
            : MathF.Max(64f, MathF.Floor(timeTop * (subs.Count == 1 ? 0.24f : 0.2f)));
        // All sub-panes together are capped at 55% of that height; e.g. three panes at 120 each
        // (360) exceed 330, so each becomes floor(330 / 3) = 110 and the main pane ends at 600 -
        // 330 = 270.
        if (subs.Count * subH > timeTop * 0.55f)
            subH = MathF.Floor(timeTop * 0.55f / subs.Count);
        var mainTop = timeTop - subs.Count * subH;

        // The range starts inverted (Max/Min) so the first real value sets both ends; if nothing
        // is found, lo stays above hi, which the check further down detects.
        var lo = double.MaxValue;
        var hi = double.MinValue;
        if (series is not null)
            for (var i = first; i <= last; i++)
            {
                var b = series.Bars[i];
                lo = Math.Min(lo, b.Low);
                hi = Math.Max(hi, b.High);
            }

        // Overlay lines share the main pane's scale, so their visible non-NaN values widen the
        // price range just like bar highs and lows.
        foreach (var ind in m.Indicators.Where(i => i.IsOverlay))
            foreach (var l in _outputs[ind].Lines)
                for (var i = first; i <= last; i++)
                {
                    var v = l.Values[i];
                    if (!double.IsNaN(v))
                    {
                        lo = Math.Min(lo, v);
                        hi = Math.Max(hi, v);
                    }
                }

        // No bars and no overlay values leave the range inverted; it falls back to 0..1.
        if (lo > hi)
        {
            lo = 0;
            hi = 1;
        }

        if (m.ShowBidAsk)
        {
            // A stale quote from another session can sit far off-scale; never let it stretch the axis.
            var cur = Math.Max(hi - lo, 1e-9);
            foreach (var px in new[] { m.Bid, m.Ask })
                if (px is { } p && p > lo - cur * 0.5 && p < hi + cur * 0.5)
                {
                    lo = Math.Min(lo, p);
                    hi = Math.Max(hi, p);
                }
        }

        // A flat range, e.g. every bar at 100, would divide by zero in Pane.Y; it is widened to
        // 99..101.
        if (hi - lo < 1e-12)
        {
            hi += 1;
            lo -= 1;
        }

        // 7% of the span is padding at both ends; with volumes shown, a further 17% of the padded
        // span is added below for the volume bars. For lo 100 and hi 110: pad 0.7, volH (10 + 1.4)
        // × 0.17 = 1.938.
        var pad = (hi - lo) * 0.07;
        var volH = m.ShowVolumes ? (hi - lo + 2 * pad) * 0.17 : 0;
        // Continuing that example, q = 10 / 64 = 0.15625, so Lo = floor(97.362 / q) × q = 97.34375
        // and Hi = ceil(110.7 / q) × q = 110.78125. The main pane runs from 6 px to 4 px above the
        // first sub-pane.
        var main = new Pane(6f, mainTop - 4f, Quantize(lo - pad - volH, hi - lo, false),
            Quantize(hi + pad, hi - lo, true), null, digits);

        var panes = new List<Pane>();
        var y = mainTop;
        foreach (var ind in subs)
        {
            var o = _outputs[ind];
            // An output with a fixed minimum keeps its fixed range and skips the data scan;
            // FixedMax is used as given alongside it.
            var plo = o.FixedMin ?? double.MaxValue;
            var phi = o.FixedMax ?? double.MinValue;
            if (o.FixedMin is null)
            {
                foreach (var l in o.Lines)
                    for (var i = first; i <= last; i++)
                    {
                        var v = l.Values[i];
                        if (!double.IsNaN(v))
                        {
                            plo = Math.Min(plo, v);
                            phi = Math.Max(phi, v);
                        }
                    }

                if (o.Histogram is { } hs)
                    for (var i = first; i <= last; i++)
                    {
                        var v = hs[i];
                        if (!double.IsNaN(v))
                        {
                            plo = Math.Min(plo, v);
                            phi = Math.Max(phi, v);
                        }
                    }

                if (plo > phi)
                {
                    plo = 0;
                    phi = 1;
                }

                // 12% padding on each side, plus a tiny epsilon so a flat line still gets a
                // non-zero span.
                var ipad = (phi - plo) * 0.12 + 1e-12;
                // Histograms measured from zero start at exactly 0 and gain 8% headroom above the
                // largest value; the max with 1e-12 keeps the span non-zero when every value is
                // zero or negative.
                if (o.HistogramFromZero)
                {
                    plo = 0;
                    phi = Math.Max(phi, 1e-12) * 1.08;
                }
                else
                {
                    plo -= ipad;
                    phi += ipad;
                }
            }

            // The 16 px left above each sub-pane holds the separator line (at Top - 16) and the
            // legend (at Top - 4); 6 px is kept clear at the bottom.
            panes.Add(new Pane(y + 16f, y + subH - 6f, plo, phi, o, o.Digits));
            y += subH;
        }

        return new ChartLayout(w, h, plotRight, timeTop, main, panes, first, last, font, bold);
    }

    /// <summary>Quantize a price boundary so incremental appends have identical pane scale.</summary>
    private static double Quantize(double v, double span, bool up)
    {
        // Bounds are rounded outward to a multiple of one 64th of the span, so the result is at or
        // beyond v by less than one step; e.g. span 10, v 97.362 going down gives 97.34375. Small
        // changes in lo or hi can land on the same multiple, so the cache key can stay unchanged.
        var q = Math.Max(span, 1e-12) / 64.0;
        return up ? Math.Ceiling(v / q) * q : Math.Floor(v / q) * q;
    }


    // ---- Static layer (picture cached) ----------------------------------

    private void DrawStatic(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        // Everything drawn here is recorded into the picture, so it may depend only on data
        // covered by the cache key and on the indicator outputs.
        c.Clear(t.Background);
        var series = m.Series;
        using var grid = Stroke(t.Grid, 1f);
        using var sep = Stroke(t.Separator, 1f);
        // Period separators are dashed 3 on, 4 off, to set them apart from the solid grid.
        sep.PathEffect = SKPathEffect.CreateDash(new float[] { 3, 4 }, 0);
        using var axis = Stroke(t.AxisLine, 1f);
        using var text = Fill(t.Text3);

        // The main pane aims at about 7 price levels and sub-panes at about 3, which also selects
        // the pixel spacing used in DrawPriceAxis.
        DrawPriceAxis(c, l.Main, l, t, m.ShowGrid ? grid : null, text, 7);
        foreach (var p in l.Subs)
        {
            // A full-width solid line marks the top of each sub-pane's 16 px header band.
            c.DrawLine(0, Crisp(p.Top - 16f), l.Width, Crisp(p.Top - 16f), axis);
            DrawPriceAxis(c, p, l, t, m.ShowGrid ? grid : null, text, 3);
        }

        // The time axis needs at least one visible bar, because it reads bar times by index.
        if (series is not null && l.Last >= l.First)
            DrawTimeAxis(c, m, t, l, m.ShowGrid ? grid : null, m.ShowSeparators ? sep : null);

        // The right-hand axis border and the time-axis border are drawn even when there is no
        // data, so an empty chart still shows its frame.
        c.DrawLine(Crisp(l.PlotRight), 0, Crisp(l.PlotRight), l.TimeTop, axis);
        c.DrawLine(0, Crisp(l.TimeTop), l.Width, Crisp(l.TimeTop), axis);
        if (series is null || l.Last < l.First)
            return;

        // Bars, volumes and indicators are clipped to the plot area so wicks and lines never spill
        // into the axes; Restore undoes the clip before the picture ends.
        c.Save();
        c.ClipRect(new SKRect(0, 0, l.PlotRight, l.TimeTop));
        if (m.ShowVolumes)
            DrawVolumes(c, m, t, l);
        DrawBars(c, m, t, l);
        foreach (var ind in m.Indicators.Where(i => i.IsOverlay))
            DrawLines(c, m, l, l.Main, _outputs[ind]);

        foreach (var p in l.Subs)
            DrawSubPane(c, m, t, l, p);
        c.Restore();
    }
    /// <summary>
    /// Fixed-range indicator panes label only their declared levels, with no decimals; all other
    /// panes get evenly spaced "nice" grid levels.
    /// </summary>
    private static void DrawPriceAxis(SKCanvas c, Pane p, ChartLayout l, ChartTheme t, SKPaint? grid, SKPaint text,
        int targetLines)
    {
        // Fixed-range indicator panes label only their key levels.
        if (p.Indicator is { FixedMin: not null } ind)
        {
            foreach (var lv in ind.Levels)
                c.DrawText(lv.ToString("0", CultureInfo.InvariantCulture), l.PlotRight + 8f, p.Y(lv) + 4f, l.Font, text);
            return;
        }

        // The pixel spacing per level is 46 px for targetLines above 4 and 30 px otherwise, with
        // at least 2 divisions; e.g. span 10 over 460 px gives 10 / (460 / 46) = 1.
        var raw = (p.Hi - p.Lo) / Math.Max(2, (p.Bottom - p.Top) / (targetLines > 4 ? 46.0 : 30.0));
        var step = NiceStep(raw);
        // The first grid level is the smallest multiple of the step at or above Lo, so labels fall
        // on round values.
        var first = Math.Ceiling(p.Lo / step) * step;
        // Indicator labels show only the decimals the step needs, capped by Digits; e.g. a step of
        // 0.25 needs 2 decimals and a step of 2.5 needs 1.
        var decimals = Math.Max(0,
            Math.Min(p.Digits, ((decimal)step).Scale));
        // Levels are generated by repeated addition, so floating-point error can build up; the
        // label code below allows for it.
        for (var v = first; v <= p.Hi; v += step)
        {
            var y = p.Y(v);
            // Levels more than 2 px outside the pane are skipped; this matters for sub-panes whose
            // padded range can produce levels past the edges.
            if (y < p.Top - 2 || y > p.Bottom + 2)
                continue;
            if (grid is not null)
                c.DrawLine(0, Crisp(y), l.PlotRight, Crisp(y), grid);
            // Values within a millionth of a step of zero are printed as 0, so accumulated error
            // does not format as "-0.00". The main pane always uses the series digits; indicator
            // panes use the trimmed decimals.
            var label = (Math.Abs(v) < step * 1e-6 ? 0 : v)
                .ToString("F" + (p.Indicator is null ? p.Digits : decimals), CultureInfo.InvariantCulture);
            c.DrawText(label, l.PlotRight + 8f, y + 4f, l.Font, text);
        }
    }

    /// <summary>
    /// Two independent passes share one loop over the visible bars: period separators at every
    /// calendar-period change, and labels throttled by a step wide enough to keep them apart.
    /// </summary>
    private static void DrawTimeAxis(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l, SKPaint? grid,
        SKPaint? sep)
    {
        var series = m.Series!;
        var tfMs = series.TimeframeMinutes * 60_000L;
        var spacing = (float)m.BarSpacing;
        // Labels are at least 96 px apart, measured in bars; e.g. bar spacing 8 gives ceil(12) =
        // 12 bars, and on 5-minute bars 12 × 300,000 ms = 3,600,000 ms, which NiceTimeStep returns
        // unchanged.
        var minLabelStep = Math.Max(1, (int)Math.Ceiling(96f / spacing));
        var minStep = tfMs * minLabelStep;
        var step = NiceTimeStep(minStep, series.TimeframeMinutes);
        using var tick = Fill(t.Text3);
        using var strong = Fill(t.Text2);

        // long.MinValue marks "no bucket seen yet" for both keys, and prevEnd starts at
        // float.MinValue so the first label never counts as overlapping.
        long prevKey = long.MinValue;
        long lastSepKey = long.MinValue;
        var prevEnd = float.MinValue;
        for (var i = l.First; i <= l.Last; i++)
        {
            var time = series.Bars[i].Time;
            var x = m.XOf(i, l.PlotRight);

            // Day/period separator at the first bar of each new calendar period,
            // independent of the label throttle.
            var key = SeparatorKey(time, series.TimeframeMinutes);
            // No separator is drawn before the first visible bar, because lastSepKey is still
            // unset; the line sits half a bar spacing left of the bar, between it and its
            // predecessor.
            if (sep is not null && lastSepKey != long.MinValue && key != lastSepKey && x > 0)
                c.DrawLine(Crisp(x - spacing / 2f), 0, Crisp(x - spacing / 2f), l.TimeTop, sep);
            lastSepKey = key;

            // Steps at or above the threshold are bucketed by calendar month, since months differ
            // in length; smaller steps use plain floor division of the timestamp.
            var key2 = step >= 2_419_200_000L
                ? MonthBucket(time, (int)(step / 2_592_000_000L))
                : FloorDiv(time, step);
            if (key2 == prevKey)
                continue;
            var first = prevKey == long.MinValue;
            prevKey = key2;
            // If the bar just left of the visible range shares this first bucket, the visible bar
            // is not the real start of the period, so its label is skipped rather than shown at
            // the wrong position.
            if (first && i > 0
                      && FloorDivBucket(series.Bars[i - 1].Time, step) == key2)
                continue; // the chart edge would duplicate the previous tick
            var (text, align) = TimeLabel(time, series.TimeframeMinutes, step);
            var font = align ? l.Bold : l.Font;
            var w = Measure(font, text);
            var tickX = x - w / 2f;
            // A label is dropped when it starts within 10 px of the previous label's end, would
            // run past the plot's right edge minus 2 px, or would start left of 2 px.
            if (tickX < prevEnd + 10f || tickX + w > l.PlotRight - 2f || tickX < 2f)
                continue;
            if (grid is not null)
                c.DrawLine(Crisp(x), 0, Crisp(x), l.TimeTop, grid);
            c.DrawLine(Crisp(x), l.TimeTop, Crisp(x), l.TimeTop + 4f, grid ?? tick);
            c.DrawText(text, tickX, l.TimeTop + 16f, font, align ? strong : tick);
            prevEnd = tickX + w;
        }
    }

    /// <summary>
    /// Same bucketing as the loop above; used to find the bucket of the bar just outside the
    /// visible range.
    /// </summary>
    private static long FloorDivBucket(long t, long step) =>
        step >= 2_419_200_000L ? MonthBucket(t, (int)(step / 2_592_000_000L)) : FloorDiv(t, step);

    /// <summary>
    /// Volume bars are scaled to the largest volume in view, not across the whole series.
    /// </summary>
    private static void DrawVolumes(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        var series = m.Series!;
        double max = 0;
        for (var i = l.First; i <= l.Last; i++)
            max = Math.Max(max, series.Bars[i].Volume);

        if (max <= 0)
            return;
        // The tallest bar is 13% of the main pane's height and sits on its bottom edge, inside the
        // band reserved by volH in Layout.
        var maxH = (l.Main.Bottom - l.Main.Top) * 0.13f;
        var width = MathF.Max(1f, (float)m.BarSpacing * 0.62f);
        // A light background (red channel above 128) gets a fainter alpha of 44 instead of 60.
        var alpha = (byte)(t.Background.Red > 128 ? 44 : 60);
        using var up = Fill(t.Up.WithAlpha(alpha));
        using var dn = Fill(t.Down.WithAlpha(alpha));
        for (var i = l.First; i <= l.Last; i++)
        {
            var bar = series.Bars[i];
            var x = m.XOf(i, l.PlotRight);
            // Height is proportional to volume; e.g. volume 50 against a visible maximum of 200
            // fills a quarter of maxH.
            var h = (float)(bar.Volume / max) * maxH;
            var left = Snap(x - width / 2f);
            c.DrawRect(new SKRect(left, l.Main.Bottom - h, left + Math.Max(1, MathF.Round(width)), l.Main.Bottom),
                bar.Close >= bar.Open ? up : dn);
        }
    }

    /// <summary>
    /// Draws closes as a single path for line charts, OHLC ticks for bar charts, and filled bodies
    /// with wicks for every other chart type.
    /// </summary>
    private static void DrawBars(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        var series = m.Series!;
        var pane = l.Main;
        var spacing = (float)m.BarSpacing;

        // A line chart joins the closes of every visible bar in order; the clip set in DrawStatic
        // trims it to the plot area.
        if (m.Type == ChartType.Line)
        {
            using var line = Stroke(t.Line, 1.6f);
            line.StrokeJoin = SKStrokeJoin.Round;
            using var path = new SKPath();
            for (var i = l.First; i <= l.Last; i++)
            {
                var p = new SKPoint(m.XOf(i, l.PlotRight), pane.Y(series.Bars[i].Close));
                if (i == l.First)
                    path.MoveTo(p);
                else
                    path.LineTo(p);
            }

            c.DrawPath(path, line);
            return;
        }

        // Body width is 68% of the bar spacing, forced odd when above 2 px so the body centres on
        // a pixel column; e.g. spacing 10 gives floor(6.8) = 6, reduced to 5.
        var w = MathF.Max(1f, MathF.Floor(spacing * 0.68f));
        if (w > 2f && (int)MathF.Floor(w) % 2 == 0)
            w -= 1f;
        using var upFill = Fill(t.Up);
        using var dnFill = Fill(t.Down);
        using var upLine = Stroke(t.Up, 1f);
        using var dnLine = Stroke(t.Down, 1f);
        upLine.IsAntialias = false;
        dnLine.IsAntialias = false;
        for (var i = l.First; i <= l.Last; i++)
        {
            var bar = series.Bars[i];
            // Adding 0.5 to the rounded x puts 1 px wicks on a pixel centre, which with
            // antialiasing off keeps them one pixel wide.
            var x = Snap(m.XOf(i, l.PlotRight)) + 0.5f;
            var up = bar.Close >= bar.Open;
            var stroke = up ? upLine : dnLine;
            var yo = pane.Y(bar.Open);
            var yc = pane.Y(bar.Close);
            var yh = pane.Y(bar.High);
            var yl = pane.Y(bar.Low);
            // OHLC bars have the open tick on the left and the close tick on the right, each 35%
            // of the spacing and at least 1 px long.
            if (m.Type == ChartType.Bars)
            {
                var tick = MathF.Max(1f, MathF.Floor(spacing * 0.35f));
                c.DrawLine(x, yh, x, yl, stroke);
                c.DrawLine(x - tick, Crisp(yo), x, Crisp(yo), stroke);
                c.DrawLine(x, Crisp(yc), x + tick, Crisp(yc), stroke);
            }
            else
            {
                // Wick ends and body edges are rounded to whole pixels to keep edges sharp.
                c.DrawLine(x, MathF.Round(yh), x, MathF.Round(yl), stroke);
                var top = MathF.Round(MathF.Min(yo, yc));
                var bottom = MathF.Round(MathF.Max(yo, yc));
                // A doji, where open equals close, would have a zero-height body; it is given 1 px
                // so it stays visible.
                if (bottom - top < 1)
                    bottom = top + 1;
                // With x = 100.5 and w = 5, left = 100 - 2 = 98, so the body covers pixels 98 to
                // 102, centred on column 100.
                var left = x - 0.5f - MathF.Floor(w / 2f);
                c.DrawRect(new SKRect(left, top, left + w, bottom), up ? upFill : dnFill);
            }
        }
    }


    /// <summary>
    /// Draws one indicator's cloud and lines on the given pane; the same method serves main-pane
    /// overlays and sub-panes.
    /// </summary>
    private static void DrawLines(SKCanvas c, ChartModel m, ChartLayout l, Pane p, IndicatorOutput o)
    {
        // Draw up to one bar past the visible range, or to the end of the data at the live edge.
        var count = m.Series?.Count ?? 0;
        // At the live edge, the last index drawn is the end of the values array, which can reach
        // past the last bar; otherwise it is one bar past the visible range. Either way it is
        // capped at the array's last index.
        int Fin(double[] v) => Math.Min(l.Last >= count - 1 ? v.Length - 1 : l.Last + 1, v.Length - 1);

        // Cloud first, beneath the curves. Segments where the A line is above B use the
        // "above" colour.
        if (o.Cloud is { } cloud)
            DrawCloud(c, m, l, p, o.Lines[cloud.LineA].Values, o.Lines[cloud.LineB].Values, cloud, Fin);

        // Each line starts one bar before the visible range, so it enters from the left edge of
        // the plot instead of starting at the first visible bar.
        foreach (var IndLine in o.Lines)
        {
            // Lines with a width of zero or less are not drawn.
            if (IndLine.Width <= 0f)
                continue;
            // Dotted lines draw one circle per non-NaN value and build no path.
            if (IndLine.Style == LineStyle.Dots)
            {
                using var dot = Fill(IndLine.Color);
                // Dot radius is the line width capped at 28% of the bar spacing, never below 1 px;
                // e.g. width 3 at spacing 8 gives 2.24.
                var dotW = MathF.Max(1f, MathF.Min(IndLine.Width, (float)m.BarSpacing * 0.28f));
                for (var i = Math.Max(0, l.First - 1); i <= Fin(IndLine.Values); i++)
                {
                    var v = IndLine.Values[i];
                    if (!double.IsNaN(v))
                        c.DrawCircle(m.XOf(i, l.PlotRight), p.Y(v), dotW, dot);
                }

                continue;
            }

            using var stroke = Stroke(IndLine.Color, IndLine.Width);
            stroke.StrokeJoin = SKStrokeJoin.Round;
            if (IndLine.Dashed || IndLine.Style == LineStyle.Dashed)
                stroke.PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
            using var path = new SKPath();
            var open = false;
            for (var i = Math.Max(0, l.First - 1); i <= Fin(IndLine.Values); i++)
            {
                var v = IndLine.Values[i];
                // A NaN breaks the path, so the next valid value starts a new sub-path instead of
                // bridging the gap.
                if (double.IsNaN(v))
                {
                    open = false;
                    continue;
                }

                var pt = new SKPoint(m.XOf(i, l.PlotRight), p.Y(v));
                if (!open)
                {
                    path.MoveTo(pt);
                    open = true;
                }
                else
                    path.LineTo(pt);
            }

            c.DrawPath(path, stroke);
        }
    }

    /// <summary>
    /// Fills the area between two lines segment by segment, colouring each segment by which line is
    /// higher across it.
    /// </summary>
    private static void DrawCloud(SKCanvas c, ChartModel m, ChartLayout l, Pane p, double[] a, double[] b,
        IndicatorCloud cl, System.Func<double[], int> end)
    {
        using var above = Fill(cl.AboveColor);
        using var below = Fill(cl.BelowColor);
        using var pa = new SKPath();
        using var pb = new SKPath();
        // The loop reads index i + 1, so it stops one index before the shorter of the two end
        // points.
        var lim = Math.Min(end(a), end(b));
        for (var i = Math.Max(0, l.First - 1); i < lim; i++)
        {
            // A segment needs all four endpoints; any NaN leaves a gap in the cloud.
            if (double.IsNaN(a[i]) || double.IsNaN(b[i]) || double.IsNaN(a[i + 1]) || double.IsNaN(b[i + 1]))
                continue;
            var x0 = m.XOf(i, l.PlotRight);
            var x1 = m.XOf(i + 1, l.PlotRight);
            // The segment goes to the "above" path when A's two endpoints sum to at least B's,
            // i.e. A is higher on average; each path is filled once after the loop.
            var path = (a[i] + a[i + 1] >= b[i] + b[i + 1]) ? pa : pb;
            path.MoveTo(x0, p.Y(a[i]));
            path.LineTo(x1, p.Y(a[i + 1]));
            path.LineTo(x1, p.Y(b[i + 1]));
            path.LineTo(x0, p.Y(b[i]));
            path.Close();
        }

        c.DrawPath(pa, above);
        c.DrawPath(pb, below);
    }

    /// <summary>
    /// Draws a sub-pane's dashed level guides first, then the histogram, then the lines, so lines
    /// sit on top.
    /// </summary>
    private void DrawSubPane(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l, Pane p)
    {
        var o = p.Indicator!;
        using var guide = Stroke(t.Separator, 1f);
        guide.PathEffect = SKPathEffect.CreateDash(new float[] { 2, 3 }, 0);
        foreach (var v in o.Levels)
        {
            var y = Crisp(p.Y(v));
            c.DrawLine(0, y, l.PlotRight, y, guide);
        }

        if (o.Histogram is { } hist)
        {
            // Histogram bars are 60% of the bar spacing, at least 1 px wide.
            var bw = MathF.Max(1f, MathF.Floor((float)m.BarSpacing * 0.6f));
            using var bar = Fill(t.Text3.WithAlpha(150));
            // From-zero histograms grow up from the pane bottom, which is 0 on their scale; others
            // grow up or down from the y of zero.
            var zero = o.HistogramFromZero ? p.Bottom : p.Y(0);
            for (var i = l.First; i <= l.Last; i++)
            {
                var v = hist[i];
                if (double.IsNaN(v))
                    continue;
                var x = Snap(m.XOf(i, l.PlotRight) - bw / 2f);
                var y = p.Y(v);
                var colors = o.HistogramColors;
                // When per-bar colours are present they replace the default fill colour bar by
                // bar.
                if (colors is not null)
                    bar.Color = colors[i];
                // Bars are at least 1 px tall, so values at zero still show.
                c.DrawRect(new SKRect(x, MathF.Min(y, zero), x + bw,
                    MathF.Max(MathF.Max(y, zero), MathF.Min(y, zero) + 1f)), bar);
            }
        }

        DrawLines(c, m, l, p, o);
    }


    // ---- Live layer ------------------------------------------------------

    private void DrawLive(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        // Drawn on every call directly onto the target canvas, after the cached picture.
        var series = m.Series;
        using var text = Fill(t.Text);
        using var text2 = Fill(t.Text2);
        using var text3 = Fill(t.Text3);
        // Quote lines, trade lines, then objects.
        if (m.ShowBidAsk && series is not null)
        {
            // The ask's y is computed first so the bid tag can avoid it.
            var askY = m.Ask is { } a ? (float?)l.Main.Y(a) : null;
            if (m.Bid is { } bid)
            {
                var bidY = l.Main.Y(bid);
                // Axis tags are 18 px tall; if the bid tag's y is less than 19 px below the ask's,
                // it is moved to 19 px below the ask. E.g. ask at 200 and bid at 210 puts the bid
                // tag at 219, while the bid line stays at 210.
                var bidTag = askY is { } ask && bidY - ask < 19 ? ask + 19 : bidY;
                QuoteLine(c, l, t, bid, t.BidLine, t.Background, false, series.Digits, bidTag);
            }

            // The ask is drawn after the bid and dashed, so its tag covers any remaining overlap.
            if (m.Ask is { } ask2)
                QuoteLine(c, l, t, ask2, t.AskLine, t.OnAccent, true, series.Digits, null);
        }

        // Trade lines, then objects, then the crosshair, so each later group is drawn on top of
        // the earlier ones.
        DrawTradeLines(c, m, t, l);
        DrawObjects(c, m, t, l);
        // Crosshair + readouts.
        var barIndex = -1;
        // The crosshair appears only when the pointer is inside the plot area above the time axis
        // and there is at least one bar.
        if (m.Crosshair is { } ch && series is { Count: > 0 } &&
            ch.X >= 0 && ch.X < l.PlotRight && ch.Y >= 0 && ch.Y < l.TimeTop)
        {
            // The pointer snaps to the nearest bar index, clamped to the series, and the vertical
            // line is drawn at that bar's x rather than at the raw pointer x.
            barIndex = Math.Clamp((int)Math.Round(m.IndexAt(ch.X, l.PlotRight)), 0, series.Count - 1);
            var x = Crisp(m.XOf(barIndex, l.PlotRight));
            using var line = Stroke(t.Crosshair, 1f);
            line.PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
            c.DrawLine(x, 0, x, l.TimeTop, line);
            var y = Crisp(ch.Y);
            c.DrawLine(0, y, l.PlotRight, y, line);
            // The main pane takes pointer positions down to 4 px below its bottom; a sub-pane
            // takes its 16 px header and 6 px below its bottom. In a gap between these, no price
            // tag is drawn.
            var pane = ch.Y <= l.Main.Bottom + 4
                ? l.Main
                : l.Subs.FirstOrDefault(p => ch.Y >= p.Top - 16f && ch.Y <= p.Bottom + 6f);
            if (pane is not null)
            {
                var v = pane.ValueAt(ch.Y);
                AxisTag(c, l, v.ToString("F" + pane.Digits, CultureInfo.InvariantCulture), ch.Y,
                    t.LabelBackground, t.Text, t.AxisLine);
            }

            // The time tag shows the hovered bar's full time, clamped so it stays within the plot
            // width.
            var time = FullTime(series.Bars[barIndex].Time, series.TimeframeMinutes);
            var tw = Measure(l.Font, time) + 12f;
            var tx = Math.Clamp(x - tw / 2, 0f, l.PlotRight - tw);
            using var tag = Fill(t.LabelBackground);
            using var tags = Stroke(t.AxisLine, 1f);
            var tr = new SKRect(tx, l.TimeTop + 1, tx + tw, l.Height - 1);
            c.DrawRect(tr, tag);
            c.DrawRect(tr, tags);
            c.DrawText(time, tx + 6, l.TimeTop + 16, l.Font, text);
        }

        if (series is null)
            return;
        // The legend shows the hovered bar, or the newest bar when there is no crosshair; with an
        // empty series this is -1 and the OHLC values are skipped.
        var shown = barIndex >= 0 ? barIndex : series.Count - 1;
        var legendX = 10f;
        var legendY = 18f;
        // Each Legend call returns the x just past the text it drew, so items are placed one after
        // another.
        legendX = Legend(c, l.Bold, text, series.Symbol + " · " + series.TimeframeLabel, legendX, legendY) + 12f;
        if (shown >= 0)
        {
            var b = series.Bars[shown];
            var fmt = "F" + series.Digits;
            // Each OHLC value is a dim letter followed by the value formatted with the series
            // digits.
            foreach (var (label, val) in new[]
                         { ("O", b.Open), ("H", b.High), ("L", b.Low), ("C", b.Close) })
            {
                legendX = Legend(c, l.Font, text3, label, legendX, legendY) + 4f;
                legendX = Legend(c, l.Font, text, val.ToString(fmt, CultureInfo.InvariantCulture), legendX,
                    legendY) + 10f;
            }
        }

        if (m.LegendNote is not null)
            Legend(c, l.Font, text3, m.LegendNote, legendX + 6f, legendY);

        // Overlay legends stack in 15 px rows below the title row.
        var sublegend = legendY + 16f;
        foreach (var ind in m.Indicators.Where(i => i.IsOverlay))
        {
            // An indicator without a cached output is skipped instead of throwing.
            var o = _outputs.GetValueOrDefault(ind);
            if (o is null)
                continue;
            var x = Legend(c, l.Font, text2, ind.Label, 10f, sublegend) + 6f;
            // With no designated legend lines, only the first line's value is shown.
            var lines = o.LegendLines.Length == 0 ? new[] { 0 } : o.LegendLines;
            foreach (var idx in lines)
            {
                var line = o.Lines[idx];
                // Legend text uses the line colour at full opacity, so translucent lines still
                // give readable values.
                using var lp = Fill(line.Color.WithAlpha(255));
                // The index is checked against the line's length, and a missing or NaN value
                // prints as "—".
                var value = shown >= 0 && shown < line.Values.Length ? line.Values[shown] : double.NaN;
                x = Legend(c, l.Font, lp,
                    double.IsNaN(value) ? "—" : value.ToString("F" + series.Digits, CultureInfo.InvariantCulture), x,
                    sublegend) + 8f;
            }

            sublegend += 15;
        }

        // Each sub-pane's legend is written inside its 16 px header band, 4 px above the pane top.
        foreach (var p in l.Subs)
        {
            var o = p.Indicator!;
            var x = Legend(c, l.Font, text2, o.Config.Label, 10f, p.Top - 4f) + 8f;
            foreach (var IndLine in o.Lines)
            {
                var value = shown >= 0 && shown < IndLine.Values.Length ? IndLine.Values[shown] : double.NaN;
                using var lp = Fill(IndLine.Color);
                x = Legend(c, l.Font, lp,
                    double.IsNaN(value) ? "—" : value.ToString("F" + o.Digits, CultureInfo.InvariantCulture), x,
                    p.Top - 4f) + 10f;
            }
        }
    }

    /// <summary>
    /// Returns the x at which the next legend item can start.
    /// </summary>
    private static float Legend(SKCanvas c, SKFont f, SKPaint p, string s, float x, float y)
    {
        c.DrawText(s, x, y, f, p);
        return x + Measure(f, s);
    }

    /// <summary>
    /// Draws a full-width quote line and its price tag; the tag can sit at a different y than the
    /// line when tagY is given.
    /// </summary>
    private static void QuoteLine(SKCanvas c, ChartLayout l, ChartTheme t, double v, SKColor color, SKColor onColor,
        bool dashed, int digits, float? tagY)
    {
        var y = l.Main.Y(v);
        // Quotes above the top of the canvas or more than 4 px below the main pane are not drawn
        // at all.
        if (y < 0 || y > l.Main.Bottom + 4)
            return;
        // The dashed ask line is slightly more opaque (230) than the solid bid line (200).
        using var line = Stroke(color.WithAlpha(dashed ? (byte)230 : (byte)200), 1f);
        if (dashed)
            line.PathEffect = SKPathEffect.CreateDash(new float[] { 5, 3 }, 0);
        c.DrawLine(0, Crisp(y), l.PlotRight, Crisp(y), line);
        AxisTag(c, l, v.ToString("F" + digits, CultureInfo.InvariantCulture), tagY ?? y, color, onColor);
    }

    /// <summary>
    /// Draws a price label in the axis column, optionally with a border.
    /// </summary>
    private static void AxisTag(SKCanvas c, ChartLayout l, string label, float y, SKColor bg, SKColor fg,
        SKColor? border = null)
    {
        // The tag is 18 px tall and centred on y, rounded to whole pixels, spanning from just
        // right of the plot to 1 px inside the right edge.
        var r = new SKRect(l.PlotRight + 1, MathF.Round(y - 9f), l.Width - 1f, MathF.Round(y + 9f));
        using var fill = Fill(bg);
        c.DrawRect(r, fill);
        if (border is { } bcolor)
        {
            using var stroke = Stroke(bcolor, 1f);
            c.DrawRect(r, stroke);
        }

        using var text = Fill(fg);
        c.DrawText(label, l.PlotRight + 8, r.MidY + 4, l.Font, text);
    }

    /// <summary>
    /// Value-equality key for the cached picture; every field must match for the picture to be
    /// reused.
    /// </summary>
    private readonly record struct CacheKey(int Model, int Content, float W, float H, double Lo, double Hi,
        string Theme);

    /// <summary>
    /// Snapshot of one render's geometry: plot and axis borders, the main and sub-pane scales, the
    /// inclusive visible bar range and the fonts used for that render.
    /// </summary>
    public sealed record ChartLayout(float Width, float Height, float PlotRight, float TimeTop, Pane Main,
        IReadOnlyList<Pane> Subs, int First, int Last, SKFont Font, SKFont Bold);

    /// <summary>
    /// A vertical value scale: Lo maps to Bottom and Hi to Top, with Indicator left null for the
    /// main price pane.
    /// </summary>
    public sealed record Pane(float Top, float Bottom, double Lo, double Hi, IndicatorOutput? Indicator, int Digits)
    {
        /// <summary>
        /// Linear map with y growing downward; e.g. Top 0, Bottom 100, Lo 10, Hi 20 gives Y(15) =
        /// 50.
        /// </summary>
        public float Y(double v) => (float)(Bottom - (v - Lo) / (Hi - Lo) * (Bottom - Top));

        /// <summary>
        /// Inverse of Y; with the same pane, ValueAt(25) = 10 + 75 / 100 × 10 = 17.5.
        /// </summary>
        public double ValueAt(float y) => Lo + (Bottom - y) / (Bottom - Top) * (Hi - Lo);
    }

    /// <summary>
    /// Objects are clipped to the main pane area plus 4 px, so they never draw over sub-panes or
    /// the axes.
    /// </summary>
    private static void DrawObjects(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        if (m.Series is null)
            return;
        c.Save();
        c.ClipRect(new SKRect(0, 0, l.PlotRight, l.Main.Bottom + 4));
        // An object counts as selected when it is the selected instance or shares its Id; the
        // draft always draws with handles.
        var selected = m.SelectedObject;
        foreach (var o in m.Objects)
            DrawObject(c, m, t, l, o, ReferenceEquals(o, selected) || o.Id == selected?.Id);
        var draft = m.Draft;
        if (draft is not null)
            DrawObject(c, m, t, l, draft, true);
        c.Restore();
    }

    /// <summary>
    /// The palette index wraps around, so any colour index maps onto the theme's colours; e.g.
    /// index 7 with 5 colours gives 2.
    /// </summary>
    private static SKColor ObjectColor(ChartTheme t, ChartObject o) =>
        t.IndicatorColors[Math.Abs(o.ColorIndex) % t.IndicatorColors.Length];

    /// <summary>
    /// Anchors A and B are converted to pixels once; each object kind uses one or both of them, and
    /// selected objects get a thicker stroke and handles.
    /// </summary>
    private static void DrawObject(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l, ChartObject o,
        bool selected)
    {
        var color = ObjectColor(t, o);
        using var stroke = Stroke(color, selected ? 1.6f : 1.2f);
        using var fill = Fill(color);
        var (x1, y1) = ChartGeometry.Pixel(m, l, o.A);
        var (x2, y2) = ChartGeometry.Pixel(m, l, o.B);
        switch (o.Kind)
        {
            case ObjectKind.HorizontalLine:
                c.DrawLine(0, Crisp(y1), l.PlotRight, Crisp(y1), stroke);
                // The price label sits 70 px left of the axis, just above the line.
                c.DrawText(o.A.Price.ToString("F" + l.Main.Digits, CultureInfo.InvariantCulture),
                    l.PlotRight - 70, y1 - 4, l.Font, fill);
                break;
            case ObjectKind.VerticalLine:
                c.DrawLine(Crisp(x1), 0, Crisp(x1), l.Main.Bottom + 4, stroke);
                break;
            case ObjectKind.TrendLine:
                c.DrawLine(x1, y1, x2, y2, stroke);
                break;
            case ObjectKind.Channel:
            {
                // A channel is the A–B line plus a parallel copy shifted by the offset, filled
                // faintly between them, with a dashed midline halfway across.
                var (dx, dy) = ChartGeometry.ChannelOffsetLine(m, l, o);
                using var alpha = Fill(color.WithAlpha(26));
                using var path = new SKPath();
                path.MoveTo(x1, y1);
                path.LineTo(x2, y2);
                path.LineTo(x2 + dx, y2 + dy);
                path.LineTo(x1 + dx, y1 + dy);
                path.Close();
                c.DrawPath(path, alpha);
                c.DrawLine(x1, y1, x2, y2, stroke);
                c.DrawLine(x1 + dx, y1 + dy, x2 + dx, y2 + dy, stroke);
                using var dashed = Stroke(color.WithAlpha(140), 1f);
                dashed.PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
                c.DrawLine(x1 + dx / 2, y1 + dy / 2, x2 + dx / 2, y2 + dy / 2, dashed);
                break;
            }
            case ObjectKind.Rectangle:
            {
                // Corners are normalised so the rectangle is valid whichever way it was dragged.
                var r = new SKRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
                using var alpha = Fill(color.WithAlpha(30));
                c.DrawRect(r, alpha);
                c.DrawRect(r, stroke);
                break;
            }
            case ObjectKind.Fibonacci:
                using (var dashed = Stroke(color.WithAlpha(150), 1f))
                {
                    dashed.PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
                    c.DrawLine(x1, y1, x2, y2, dashed);
                    var left = Math.Min(x1, x2);
                    foreach (var ratio in ChartObject.FibLevels)
                    {
                        // Each level interpolates from B towards A: ratio 0 lands on B's price and
                        // 1 on A's; e.g. B 100, A 110, ratio 0.5 gives 105.
                        var price = o.B.Price + (o.A.Price - o.B.Price) * ratio;
                        var y = Crisp(l.Main.Y(price));
                        // Levels at ratio 0 and 1 are fully opaque; the rest are drawn lighter.
                        using var levelPaint = Stroke(color.WithAlpha(ratio is 0 or 1 ? (byte)255 : (byte)190),
                            1f);
                        c.DrawLine(left, y, l.PlotRight, y, levelPaint);
                        c.DrawText(ChartObject.FibLabel(ratio) + "  " +
                                   price.ToString("F" + l.Main.Digits, CultureInfo.InvariantCulture),
                            left + 4, y - 3, l.Font, fill);
                    }
                }

                break;
            case ObjectKind.ArrowUp:
            case ObjectKind.ArrowDown:
                // The tip sits at the anchor: with dir 1 the shaft extends downward so the arrow
                // points up, and dir -1 mirrors it.
                var dir = o.Kind == ObjectKind.ArrowUp ? 1 : -1;
                using (var path = new SKPath())
                {
                    path.MoveTo(x1, y1);
                    path.LineTo(x1 + 7, y1 + dir * 8);
                    path.LineTo(x1 + 2.5f, y1 + dir * 8);
                    path.LineTo(x1 + 2.5f, y1 + dir * 18);
                    path.LineTo(x1 - 2.5f, y1 + dir * 18);
                    path.LineTo(x1 - 2.5f, y1 + dir * 8);
                    path.LineTo(x1 - 7, y1 + dir * 8);
                    path.Close();
                    c.DrawPath(path, fill);
                }

                break;
            default:
                // Any other kind is drawn as text, with "Text" as a placeholder when the text is
                // empty.
                c.DrawText(o.Text.Length == 0 ? "Text" : o.Text, x1, y1, l.Bold, fill);
                break;
        }

        // Handles are 7 px squares filled with the background colour and outlined in the object
        // colour, one for each entry in the object's handle count.
        if (!selected)
            return;
        using var handle = Fill(t.Background);
        using var line = Stroke(color, 1.2f);
        for (var p = 0; p < o.Handles; p++)
        {
            var (hx, hy) = ChartGeometry.HandlePixel(m, l, o, p);
            var r = new SKRect(hx - 3.5f, hy - 3.5f, hx + 3.5f, hy + 3.5f);
            c.DrawRect(r, handle);
            c.DrawRect(r, line);
        }
    }

    /// <summary>
    /// SL/TP/pending/position lines on the price scale, all dashed apart from an open
    /// position's entry. A line being dragged is drawn at its new price with the
    /// target it will become, so the trader sees what releasing the mouse will do.
    /// </summary>
    private static void DrawTradeLines(SKCanvas c, ChartModel m, ChartTheme t, ChartLayout l)
    {
        // Every trade line is drawn first; while one is being dragged, its own line fades to 45%
        // and a full-strength preview is drawn at the drag price.
        if (m.Series is null || !m.ShowTradeLines)
            return;
        var drag = m.LineDrag;
        foreach (var line in m.TradeLines)
        {
            // Lines are matched by key, not by reference, to find the one being dragged.
            var dragging = drag is not null && drag.Line.Key == line.Key;
            DrawTradeLine(c, t, l, line, line.Price, dragging ? 0.45f : 1f, null);
        }

        if (drag is null)
            return;
        // Dragging an entry turns it into a stop or target. E.g. for a buy at 100, dragging to 95
        // gives (true != true) = false, so StopLoss; dragging to 105 gives TakeProfit. For a sell,
        // the outcomes reverse.
        var kind = drag.Line.Kind == TradeLineKind.Entry ? EntryTarget(drag.Line, drag.Price) : drag.Line.Kind;
        // While the change is being sent, the preview label reads "sending…" instead of the kind
        // and price.
        var into = drag.Sending ? "sending…" : $"{KindWord(kind)} {drag.Price.ToString("F" + l.Main.Digits, CultureInfo.InvariantCulture)}";
        DrawTradeLine(c, t, l, drag.Line with { Kind = kind }, drag.Price, 1f,
            $"#{drag.Line.Ticket} {into}");
    }

    /// <summary>Which level an open position's entry becomes when it is dragged past it.</summary>
    public static TradeLineKind EntryTarget(TradeLine entry, double price) =>
        (price < entry.Price) != entry.IsBuy ? TradeLineKind.TakeProfit : TradeLineKind.StopLoss;

    /// <summary>
    /// Short word used in drag labels; every kind not listed, such as Entry, reads "open".
    /// </summary>
    private static string KindWord(TradeLineKind k) => k switch
    {
        TradeLineKind.StopLoss => "SL",
        TradeLineKind.TakeProfit => "TP",
        TradeLineKind.Pending => "price",
        _ => "open",
    };

    /// <summary>
    /// Draws one trade line with a labelled plate at the left and a price tag on the axis; alpha
    /// fades the line, label and plate together.
    /// </summary>
    private static void DrawTradeLine(SKCanvas c, ChartTheme t, ChartLayout l, TradeLine line, double price,
        float alpha, string? labelOverride)
    {
        var y = l.Main.Y(price);
        // Prices that map off the top of the canvas or more than 4 px below the main pane are
        // skipped.
        if (y < 0 || y > l.Main.Bottom + 4)
            return;
        // Colour by kind: stops use the down colour, targets the up colour, pending orders the
        // ask-line colour, and the rest the secondary text colour.
        var color = (line.Kind switch
        {
            TradeLineKind.StopLoss => t.Down,
            TradeLineKind.TakeProfit => t.Up,
            TradeLineKind.Pending => t.AskLine,
            _ => t.Text2,
        }).WithAlpha((byte)(255 * alpha));
        using var stroke = Stroke(color, 1f);
        // Only entry lines are solid; every other kind is dashed 6 on, 3 off.
        if (line.Kind != TradeLineKind.Entry)
            stroke.PathEffect = SKPathEffect.CreateDash(new float[] { 6, 3 }, 0);
        c.DrawLine(0, Crisp(y), l.PlotRight, Crisp(y), stroke);

        var label = labelOverride ?? line.Label;
        var width = Measure(l.Font, label) + 10f;
        // The label plate sits just above the line unless the line is within 44 px of the top, in
        // which case it goes below so it stays on the canvas.
        var rect = y < 44
            ? new SKRect(4, MathF.Round(y + 2), 4 + width, MathF.Round(y + 17))
            : new SKRect(4, MathF.Round(y - 17), 4 + width, MathF.Round(y - 2));
        // The plate's translucent background keeps the label readable over bars while fading along
        // with the line.
        using var plate = Fill(t.Background.WithAlpha((byte)(220 * alpha)));
        c.DrawRect(rect, plate);
        using var edge = Stroke(color, 1f);
        c.DrawRect(rect, edge);
        using var text = Fill(color);
        c.DrawText(label, rect.Left + 5, rect.Bottom - 4, l.Font, text);
        // The axis tag uses the line colour as its background, with text in the background colour.
        AxisTag(c, l, price.ToString("F" + l.Main.Digits, CultureInfo.InvariantCulture), y, color, t.Background);
    }


    // ---- Helpers ---------------------------------------------------------
    private static SKPaint Fill(SKColor c) => new() { Color = c, IsStroke = false, IsAntialias = true };

    /// <summary>
    /// Antialiased stroke paint; callers own it and dispose it with using.
    /// </summary>
    private static SKPaint Stroke(SKColor c, float w) =>
        new() { Color = c, StrokeWidth = w, IsStroke = true, IsAntialias = true };

    /// <summary>
    /// Rounds to the nearest whole pixel.
    /// </summary>
    private static float Snap(float v) => (float)Math.Round(v);

    /// <summary>
    /// Moves a coordinate to a pixel centre, so a 1 px line covers one pixel column or row instead
    /// of blurring across two; e.g. 10.7 becomes 10.5.
    /// </summary>
    private static float Crisp(float v) => (float)Math.Floor(v) + 0.5f;

    /// <summary>
    /// Returns the text's advance width, measured with a temporary paint carrying the font's
    /// typeface and size.
    /// </summary>
    private static float Measure(SKFont f, string s)
    {
        using var p = new SKPaint { Typeface = f.Typeface, TextSize = f.Size, IsAntialias = true };
        return p.MeasureText(s);
    }

    /// <summary>
    /// Rounds a raw step up to 1, 2, 2.5, 5 or 10 times a power of ten; e.g. 0.37 has mag 0.1 and n
    /// 3.7, giving 0.5, while 23 gives 25.
    /// </summary>
    public static double NiceStep(double raw)
    {
        // Zero, negative or NaN input falls back to a step of 1, which keeps the label loop from
        // stalling.
        if (raw <= 0 || double.IsNaN(raw))
            return 1;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var n = raw / mag;
        return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10) * mag;
    }

    /// <summary>
    /// The step must cover both the minimum label spacing and one bar, so labels are never closer
    /// together than a single bar.
    /// </summary>
    private static long NiceTimeStep(long minMs, int tfMinutes)
    {
        foreach (var s in TimeSteps)
            if (s >= minMs && s >= tfMinutes * 60_000L)
                return s;
        return TimeSteps[^1];
    }

    /// <summary>
    /// Floors toward negative infinity for negative timestamps; e.g. a = -1, b = 10 gives (-1 - 10
    /// + 1) / 10 = -1 instead of 0.
    /// </summary>
    private static long FloorDiv(long a, long b) => a < 0 ? (a - b + 1) / b : a / b;

    /// <summary>
    /// Counts months from year zero and groups them by the given number of months; e.g. with 2
    /// months, January and February of a year share a bucket.
    /// </summary>
    private static long MonthBucket(long t, int months)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t);
        return (d.Year * 12 + d.Month - 1) / Math.Max(1, months);
    }

    /// <summary>
    /// Short timeframes split at each calendar day, mid-range ones at fixed-length buckets of the
    /// shifted timestamp, up to daily bars at each month, and longer ones at each year; year × 1000
    /// + day of year stays unique because day of year never exceeds 366.
    /// </summary>
    private static long SeparatorKey(long t, int tfMinutes)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t);
        return tfMinutes switch
        {
            <= 60 => d.Year * 1000 + d.DayOfYear,
            <= 240 => FloorDiv(t + 259_200_000L, 604_800_000L),
            <= 1440 => d.Year * 12 + d.Month,
            _ => d.Year,
        };
    }

    /// <summary>
    /// Coarser steps show coarser labels; Strong marks labels that start a larger period, which the
    /// time axis draws in bold.
    /// </summary>
    private static (string Text, bool Strong) TimeLabel(long t, int tfMinutes, long stepMs)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t);
        // For yearly steps every label is a bold year.
        if (stepMs >= 31_104_000_000L)
            return (d.Year.ToString(CultureInfo.InvariantCulture), true);
        if (stepMs >= 2_419_200_000L)
            return d.Month == 1
                ? (d.Year.ToString(CultureInfo.InvariantCulture), true)
                : (Months[d.Month - 1], false);
        // With day-sized steps or daily bars, labels show the date; the 1st of a month is bold, as
        // is any of the first seven days when the step is at least the weekly entry.
        if (stepMs >= 86_400_000L || tfMinutes >= 1440)
            return ($"{d.Day} {Months[d.Month - 1]}", d.Day == 1 || (d.Day <= 7 && stepMs >= 604_800_000L));
        if (d.Hour == 0 && d.Minute == 0)
            return ($"{d.Day} {Months[d.Month - 1]}", true);
        return (d.ToString("HH:mm", CultureInfo.InvariantCulture), false);
    }

    /// <summary>
    /// The crosshair tag shows the date alone for daily and longer bars, and adds hours and minutes
    /// for intraday bars.
    /// </summary>
    private static string FullTime(long t, int tfMinutes)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t);
        return tfMinutes < 1440
            ? $"{d.Day} {Months[d.Month - 1]} {d.Year} {d:HH:mm}"
            : $"{d.Day} {Months[d.Month - 1]} {d.Year}";
    }
}
