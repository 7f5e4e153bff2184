/*
 * Turns a bar series and one indicator configuration into paint-ready data. Compute copies the
 * bars into parallel close, high, low and volume arrays, switches on the configured kind to call
 * the matching indicator routine, and wraps each result series as a named, colored line. Alongside
 * the lines it sets how the pane is scaled and labelled: reference levels, an optional fixed
 * range, display digits, an optional histogram with per-bar colors, and a cloud between two lines.
 * Colors come from the theme's indicator palette, offset by the config's color index, or from the
 * theme's up/down colors. A kind with no case throws.
 */
using Zalnolin.Terminal.Indicators;
using SkiaSharp;

namespace Zalnolin.Terminal.Charts;

/// <summary>
/// Dashed is separate from Style: Parabolic SAR alone sets Style to Dots, while every other line
/// keeps Solid and uses Dashed to mark secondary series such as Signal, %D and ±DI.
/// </summary>
public sealed record IndicatorLine(string Name, double[] Values, SKColor Color, float Width = 1.4f, bool Dashed = false, LineStyle Style = LineStyle.Solid);
/// <summary>
/// LineA and LineB are indices into IndicatorOutput.Lines; Ichimoku passes 2 and 3, which are its
/// Span A and Span B entries.
/// </summary>
public sealed record IndicatorCloud(int LineA, int LineB, SKColor AboveColor, SKColor BelowColor);

/// <summary>What an indicator computes over a series of bars — pure data the renderer paints, nothing more.
/// Levels are the reference lines (RSI 30/70, Stochastic 20/80, CCI ±100…); FixedMin/FixedMax pin a bounded oscillator
/// (RSI/%K/%D/MFI/ADX: 0–100) to its true range, so the line floats by how the indicator actually moves
/// inside a window instead of auto-fitting to every wiggle.</summary>
public sealed class IndicatorOutput
{
    public required IndicatorConfig Config { get; init; }
    /// <summary>
    /// Lines has no setter, so each `Lines = { ... }` in Compute is a collection initializer that
    /// calls Add on this list.
    /// </summary>
    public List<IndicatorLine> Lines { get; } = new();
    public double[]? Histogram { get; init; }
    public SKColor[]? HistogramColors { get; init; }
    public IndicatorCloud? Cloud { get; init; }
    /// <summary>
    /// The default is an empty array, so no line is flagged. Bollinger flags only index 1, the
    /// middle band, and Ichimoku flags 0–3, leaving Chikou out.
    /// </summary>
    public int[] LegendLines { get; init; } = Array.Empty<int>();   // which Lines show a value in the legend (informational lines stay out)
    public double[] Levels { get; init; } = Array.Empty<double>();
    public double? FixedMin { get; init; }
    public double? FixedMax { get; init; }
    /// <summary>
    /// Compute passes priceDigits for overlays drawn on the price scale, priceDigits + 1 for MACD,
    /// 2 for bounded oscillators and CCI, and 0 for volume and OBV.
    /// </summary>
    public int Digits { get; init; } = 2;
    /// <summary>
    /// Only the Volumes case sets this, so its bars start at zero.
    /// </summary>
    public bool HistogramFromZero { get; init; }

    public static IndicatorOutput Compute(IndicatorConfig c, IReadOnlyList<Bar> bars, ChartTheme theme, int priceDigits)
    {
        int n = bars.Count;
        // The bar fields are copied once into plain arrays because the indicator routines take
        // double[] inputs. The vol array is reused directly as the Volumes histogram.
        var close = new double[n]; var high = new double[n]; var low = new double[n]; var vol = new double[n];
        for (int i = 0; i < n; i++)
        {
            close[i] = bars[i].Close; high[i] = bars[i].High; low[i] = bars[i].Low; vol[i] = bars[i].Volume;
        }
        var pal = theme.IndicatorColors;
        // The palette index wraps around. For example, with 6 colors and ColorIndex 5, Col(2)
        // gives (5 + 2) % 6 = 1.
        SKColor Col(int k) => pal[(c.ColorIndex + k) % pal.Length];

        switch (c.Kind)
        {
            case IndicatorKind.Sma:
                return new IndicatorOutput { Config = c, Digits = priceDigits, Lines = { new IndicatorLine(c.Label, MovingAverages.Sma(close, c.P1), Col(0)) } };
            case IndicatorKind.Ema:
                return new IndicatorOutput { Config = c, Digits = priceDigits, Lines = { new IndicatorLine(c.Label, MovingAverages.Ema(close, c.P1), Col(0)) } };
            case IndicatorKind.Bollinger:
            {
                // Bollinger takes its period from P1 and its multiplier field from K. All three
                // bands share one palette color and differ only in alpha, and the middle band is
                // dashed.
                var b = Bollinger.Compute(close, c.P1, c.K);
                return new IndicatorOutput
                {
                    Config = c, Digits = priceDigits, LegendLines = new[] { 1 },
                    Lines =
                    {
                        new IndicatorLine("Upper", b.Upper, Col(0).WithAlpha(210), 1.1f),
                        new IndicatorLine("Middle", b.Middle, Col(0).WithAlpha(150), 1.0f, Dashed: true),
                        new IndicatorLine("Lower", b.Lower, Col(0).WithAlpha(210), 1.1f)
                    }
                };
            }
            case IndicatorKind.Rsi:
                return new IndicatorOutput { Config = c, Levels = new[] { 30d, 70d }, FixedMin = 0, FixedMax = 100, Digits = 2, Lines = { new IndicatorLine(c.Label, Rsi.Compute(close, c.P1), Col(0)) } };
            case IndicatorKind.Macd:
            {
                var r = Macd.Compute(close, c.P1, c.P2, c.P3);
                // The MACD line uses the theme's base line color, not the palette. The histogram
                // shares the pane with a single zero level and has no fixed range, so it
                // auto-fits.
                return new IndicatorOutput { Config = c, Histogram = r.Histogram, Levels = new[] { 0d }, Digits = priceDigits + 1, Lines = { new IndicatorLine("MACD", r.Line, theme.Line), new IndicatorLine("Signal", r.Signal, Col(0), 1.2f, Dashed: true) } };
            }
            case IndicatorKind.Stochastic:
            {
                var r = Stochastic.Compute(high, low, close, c.P1, c.P2, c.P3);
                return new IndicatorOutput { Config = c, Levels = new[] { 20d, 80d }, FixedMin = 0, FixedMax = 100, Digits = 2, Lines = { new IndicatorLine("%K", r.K, theme.Line), new IndicatorLine("%D", r.D, Col(0), 1.2f, Dashed: true) } };
            }
            case IndicatorKind.Atr:
                return new IndicatorOutput { Config = c, Digits = priceDigits, Lines = { new IndicatorLine(c.Label, Atr.Compute(high, low, close, c.P1), Col(0)) } };
            case IndicatorKind.Adx:
            {
                var r = Adx.Compute(high, low, close, c.P1);
                return new IndicatorOutput { Config = c, Levels = new[] { 20d }, FixedMin = 0, FixedMax = 100, Digits = 2, Lines = { new IndicatorLine("ADX", r.Adx, Col(0), 1.6f), new IndicatorLine("+DI", r.PlusDi, theme.Up, 1.0f, Dashed: true), new IndicatorLine("-DI", r.MinusDi, theme.Down, 1.0f, Dashed: true) } };
            }
            case IndicatorKind.Cci:
                return new IndicatorOutput { Config = c, Levels = new[] { -100d, 0d, 100d }, Digits = 2, Lines = { new IndicatorLine(c.Label, Cci.Compute(high, low, close, c.P1), Col(0)) } };
            case IndicatorKind.Ichimoku:
            {
                var r = Ichimoku.Compute(high, low, close, c.P1, c.P2, c.P3);
                return new IndicatorOutput
                {
                    Config = c, Digits = priceDigits, LegendLines = new[] { 0, 1, 2, 3 }, Cloud = new IndicatorCloud(2, 3, theme.Up.WithAlpha(46), theme.Down.WithAlpha(46)),
                    Lines =
                    {
                        new IndicatorLine("Tenkan", r.Tenkan, Col(0), 1.2f),
                        new IndicatorLine("Kijun", r.Kijun, Col(1), 1.2f),
                        new IndicatorLine("Span A", r.SpanA, theme.Up.WithAlpha(190), 1.0f),
                        new IndicatorLine("Span B", r.SpanB, theme.Down.WithAlpha(190), 1.0f),
                        new IndicatorLine("Chikou", r.Chikou, Col(2).WithAlpha(200), 1.0f, Dashed: true)
                    }
                };
            }
            case IndicatorKind.ParabolicSar:
                // Parabolic SAR takes its inputs from K and K2 rather than the integer periods. It
                // is drawn as dots with a thicker width.
                return new IndicatorOutput { Config = c, Digits = priceDigits, Lines = { new IndicatorLine(c.Label, ParabolicSar.Compute(high, low, close, c.K, c.K2), Col(0), 2.6f, Style: LineStyle.Dots) } };
            case IndicatorKind.Volumes:
            {
                var hist = new SKColor[n];
                // A bar whose close equals its open counts as up, because the test is >=.
                for (int i = 0; i < n; i++) hist[i] = (bars[i].Close >= bars[i].Open ? theme.Up : theme.Down).WithAlpha(170);
                // The Volume line carries the same array as the histogram but has zero width.
                return new IndicatorOutput { Config = c, Histogram = vol, HistogramColors = hist, Digits = 0, HistogramFromZero = true, Lines = { new IndicatorLine("Volume", vol, theme.Text2, 0f) } };
            }
            case IndicatorKind.Obv:
                return new IndicatorOutput { Config = c, Digits = 0, Lines = { new IndicatorLine(c.Label, VolumeIndicators.Obv(close, vol), Col(0)) } };
            case IndicatorKind.Mfi:
                return new IndicatorOutput { Config = c, Levels = new[] { 20d, 80d }, FixedMin = 0, FixedMax = 100, Digits = 2, Lines = { new IndicatorLine(c.Label, VolumeIndicators.Mfi(high, low, close, vol, c.P1), Col(0)) } };
            default:
                // Any IndicatorKind without a case ends here, and nothing is returned.
                throw new ArgumentOutOfRangeException(nameof(c));
        }
    }
}
