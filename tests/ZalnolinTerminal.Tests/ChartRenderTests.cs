using SkiaSharp;
using Zalnolin.Terminal.Charts;
using Xunit;

namespace Zalnolin.Terminal.Tests;

/// <summary>Every indicator kind wired through IndicatorOutput and painted by ChartRenderer.</summary>
public sealed class ChartRenderTests
{
    private static readonly ChartTheme Theme = ChartTheme.FromPalette("dark", ZalnolinPalette.Dark, dark: true);

    // Hourly bars (unix ms) on a wave with a drift, so every indicator has highs, lows and turns.
    private static List<Bar> Bars(int n) => Enumerable.Range(0, n).Select(i =>
    {
        var open = 1.1 + 0.01 * Math.Sin(i / 5.0) + 0.0002 * i;
        var close = open + 0.002 * Math.Cos(i / 3.0);
        return new Bar(1_700_000_000_000L + i * 3_600_000L, open, Math.Max(open, close) + 0.001, Math.Min(open, close) - 0.001, close, 100 + i % 7 * 20);
    }).ToList();

    [Fact]
    public void ComputeGivesBarCountValuesForEveryKind()
    {
        foreach (var n in new[] { 0, 90 })
        {
            var bars = Bars(n);
            foreach (var kind in Enum.GetValues<IndicatorKind>())
            {
                var o = IndicatorOutput.Compute(IndicatorConfig.Default(kind), bars, Theme, 5);
                Assert.NotEmpty(o.Lines);
                Assert.All(o.Lines, l => Assert.Equal(n, l.Values.Length));
                if (o.Histogram is { } hist) Assert.Equal(n, hist.Length);
                // With 90 bars even Ichimoku's span B (52 + 26 displacement) has values.
                if (n > 0) Assert.All(o.Lines, l => Assert.Contains(l.Values, double.IsFinite));
            }
        }
    }

    [Fact]
    public void RenderDrawsEveryKind()
    {
        var model = new ChartModel();
        var kinds = Enum.GetValues<IndicatorKind>();
        for (var i = 0; i < kinds.Length; i++) model.AddIndicator(IndicatorConfig.Default(kinds[i], i));
        using var surface = SKSurface.Create(new SKImageInfo(1000, 900));
        using var renderer = new ChartRenderer();
        // A restored chart has its indicators before its bars arrive.
        renderer.Render(surface.Canvas, model, Theme, 1000, 900);

        model.Series = new ChartSeries("EURUSD", 5, "H1", 60, Bars(120));
        model.SetQuote(1.12, 1.1202);
        model.SetCrosshair(300, 200);
        renderer.Render(surface.Canvas, model, Theme, 1000, 900);

        Assert.Equal(kinds.Count(k => !IndicatorConfig.Default(k).IsOverlay), renderer.LastLayout!.Subs.Count);
    }

    [Fact]
    public void IndicatorAxisLabelsShowTheDecimalsOfTheStep()
    {
        // ATR(1) is each bar's range, here 0.0100 and 0.0210 in turn: 900 px put a label every
        // 0.0025 on its pane, so 0.0125 and 0.0175 are labelled.
        var bars = Enumerable.Range(0, 60).Select(i =>
        {
            var half = i % 2 == 0 ? 0.005 : 0.0105;
            return new Bar(1_700_000_000_000L + i * 3_600_000L, 1.1, 1.1 + half, 1.1 - half, 1.1, 100);
        }).ToList();
        var model = new ChartModel { Series = new ChartSeries("EURUSD", 5, "H1", 60, bars) };
        model.AddIndicator(IndicatorConfig.Default(IndicatorKind.Atr) with { P1 = 1 });

        using var svg = new MemoryStream();
        using (var canvas = SKSvgCanvas.Create(new SKRect(0, 0, 1000, 900), svg))
        using (var renderer = new ChartRenderer())
            renderer.Render(canvas, model, Theme, 1000, 900);
        var text = System.Text.Encoding.UTF8.GetString(svg.ToArray());
        Assert.Contains("0.0125", text);
        Assert.Contains("0.0175", text);
    }
}
