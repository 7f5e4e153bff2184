using SkiaSharp;

namespace Zalnolin.Terminal.Charts;

// Chart colour roles mapped to SkiaSharp. Charts draw the palette directly and the host passes the
// active palette in.
public sealed class ChartTheme
{
    /// <summary>
    /// Set by the host and carried through unchanged; FromPalette copies its name argument here.
    /// </summary>
    public required string Name { get; init; }
    public required SKColor Background { get; init; }   // chart surface - surface
    /// <summary>
    /// Border at alpha 120 on dark and 150 on light; a lighter palette needs more opacity for the
    /// same visible grid.
    /// </summary>
    public required SKColor Grid { get; init; }          // dotted guides - border at reduced alpha
    /// <summary>
    /// BorderStrong at alpha 110 on dark and 120 on light, keeping pane boundaries heavier than the
    /// grid only through the stronger base colour.
    /// </summary>
    public required SKColor Separator { get; init; }     // pane boundary - borderStrong at reduced alpha
    public required SKColor AxisLine { get; init; }      // axis strokes - border
    public required SKColor Text { get; init; }          // high value text - text
    public required SKColor Text2 { get; init; }         // axis labels - text2
    public required SKColor Text3 { get; init; }         // low value text - text3
    public required SKColor Up { get; init; }            // buy
    public required SKColor Down { get; init; }          // sell
    public required SKColor Line { get; init; }          // price line - primary
    public required SKColor BidLine { get; init; }       // bid line - text2, not sell
    public required SKColor AskLine { get; init; }       // ask line - primary, not buy
    public required SKColor OnAccent { get; init; }      // text/mark on a solid accent fill - onPrimary
    /// <summary>
    /// Filled from surface2, so a label box sits one step off the chart surface.
    /// </summary>
    public required SKColor LabelBackground { get; init; }
    public required SKColor Crosshair { get; init; }     // text3
    /// <summary>
    /// Five strokes in a fixed order: warning, a violet that differs between dark and light, info,
    /// brass, text2. Indexing past the end needs wrapping by the caller.
    /// </summary>
    public required SKColor[] IndicatorColors { get; init; }

    // Resolve one palette key ("surface", "text") to a concrete color.
    static SKColor C(IReadOnlyDictionary<string, string> p, string key) => SKColor.Parse(p[key]);

    /// <summary>
    /// Map a resolved palette (a token-name -> hex dictionary) onto the chart's own role record:
    /// buy=Up, sell=Down, primary=Line, surface=Background; warning, a violet accent, info, brass and
    /// text2 drive the indicator stroke cycle.
    /// </summary>
    public static ChartTheme FromPalette(string name, IReadOnlyDictionary<string, string> p, bool dark,
                                         SKTypeface? regular = null, SKTypeface? bold = null) => new()
                                         {
                                             Name = name,
                                             Background = C(p, "surface"),
                                             Grid = C(p, "border").WithAlpha(dark ? (byte)120 : (byte)150),
                                             Separator = C(p, "borderStrong").WithAlpha(dark ? (byte)110 : (byte)120),
                                             AxisLine = C(p, "border"),
                                             Text = C(p, "text"),
                                             Text2 = C(p, "text2"),
                                             Text3 = C(p, "text3"),
                                             Up = C(p, "buy"),
                                             Down = C(p, "sell"),
                                             Line = C(p, "primary"),
                                             BidLine = C(p, "text2"),     // bid is neutral, not sell-red
                                             AskLine = C(p, "primary"),   // ask is an action, matches Line
                                             OnAccent = C(p, "onPrimary"),
                                             LabelBackground = C(p, "surface2"),
                                             Crosshair = C(p, "text3"),
                                             IndicatorColors = dark
                                                               ? [C(p, "warning"), SKColor.Parse("#B794F6"), C(p, "info"), C(p, "brass"), C(p, "text2")]
                                                               : [C(p, "warning"), SKColor.Parse("#7A4FD0"), C(p, "info"), C(p, "brass"), C(p, "text2")],
                                             Typeface = regular ?? SKTypeface.Default,
                                             TypefaceBold = bold ?? regular ?? SKTypeface.Default
                                         };

    /// <summary>
    /// FromPalette always sets this, falling back to SKTypeface.Default when no regular face is
    /// given.
    /// </summary>
    public SKTypeface Typeface { get; init; } = SKTypeface.Default;
    /// <summary>
    /// Falls back to the regular face before the default, so a palette given one face uses it for
    /// bold text too.
    /// </summary>
    public SKTypeface TypefaceBold { get; init; } = SKTypeface.Default;
    /// <summary>
    /// FromPalette never sets this, so every palette theme draws at 11 unless the host overrides it
    /// with an initializer.
    /// </summary>
    public float FontSize { get; init; } = 11f;
}
