/*
 * Describes one indicator as a kind plus numeric settings, and holds the per-kind tables that
 * drive it: the group a kind belongs to, which settings are editable and their allowed ranges,
 * default values, short labels and full names. Problem checks a config against the same table that
 * ParamsOf returns, so changing a range there also changes validation. After that it applies the
 * cross-field rules.
 */
namespace Zalnolin.Terminal.Charts;

/// <summary>
/// Fields are shared across kinds and read differently by each: P1 to P3 are periods, K is the
/// Bollinger deviation or the SAR step, and K2 is the SAR maximum. A kind ignores fields it has no
/// parameter for, and Problem does not check ColorIndex.
/// </summary>
public sealed record IndicatorConfig(
    IndicatorKind Kind,
    int P1, int P2 = 0, int P3 = 0,
    double K = 2.0,
    int ColorIndex = 0,
    double K2 = 0.0)
{
    /// <summary>
    /// Independent of GroupOf: Adx is in the Trend group but is not an overlay, so the two lists
    /// must be edited separately.
    /// </summary>
    public bool IsOverlay => Kind is IndicatorKind.Sma or IndicatorKind.Ema or IndicatorKind.Bollinger or IndicatorKind.ParabolicSar or IndicatorKind.Ichimoku;

    /// <summary>
    /// Any kind not named here, such as Rsi, Macd, Stochastic, Atr or Cci, falls to Oscillators.
    /// </summary>
    public static IndicatorGroup GroupOf(IndicatorKind k) => k switch
    {
        IndicatorKind.Sma or IndicatorKind.Ema or IndicatorKind.Bollinger or IndicatorKind.Adx or IndicatorKind.Ichimoku or IndicatorKind.ParabolicSar => IndicatorGroup.Trend,
        IndicatorKind.Volumes or IndicatorKind.Obv or IndicatorKind.Mfi => IndicatorGroup.Volumes,
        _ => IndicatorGroup.Oscillators,
    };

    /// <summary>Numeric parameters of an indicator.</summary>
    public static IReadOnlyList<IndicatorParam> ParamsOf(IndicatorKind k) => k switch
    {
        IndicatorKind.Sma or IndicatorKind.Ema =>
            [new("Period", ParamField.P1, 1, 1000)],
        IndicatorKind.Bollinger =>
            [new("Period", ParamField.P1, 2, 1000), new("Deviations", ParamField.K, 0.1, 10, 1)],
        IndicatorKind.Rsi or IndicatorKind.Atr or IndicatorKind.Adx or IndicatorKind.Cci or IndicatorKind.Mfi =>
            [new("Period", ParamField.P1, k == IndicatorKind.Cci ? 2 : 1, 1000)],
        IndicatorKind.Macd =>
            [new("Fast EMA", ParamField.P1, 1, 500), new("Slow EMA", ParamField.P2, 2, 1000), new("Signal", ParamField.P3, 1, 500)],
        IndicatorKind.Stochastic =>
            [new("%K period", ParamField.P1, 1, 500), new("%D period", ParamField.P2, 1, 500), new("Slowing", ParamField.P3, 1, 500)],
        IndicatorKind.Ichimoku =>
            [
                new("Tenkan-sen", ParamField.P1, 1, 500),
                new("Kijun-sen", ParamField.P2, 1, 500),
                new("Senkou span B", ParamField.P3, 1, 1000),
            ],
        IndicatorKind.ParabolicSar =>
            [new("Step", ParamField.K, 0.001, 1, 3), new("Maximum", ParamField.K2, 0.001, 1, 3)],
        _ => [],
    };

    /// <summary>Describes what is wrong with the settings, or returns null when they are valid.</summary>
    public string? Problem()
    {
        // Ranges are inclusive and checked in table order, and the first failing parameter
        // returns, so only one message is reported at a time. Kinds with an empty table, such as
        // Volumes and Obv, skip this loop. Example: Bollinger with P1 = 1 fails its Period minimum
        // of 2.
        foreach (var p in ParamsOf(Kind))
        {
            var v = p.Get(this);
            if (v < p.Min || v > p.Max)
                return $"{p.Name} must be from {p.Format(p.Min)} to {p.Format(p.Max)}.";
        }
        // Reached only after every range passed; equal periods also fail, for example P1 = P2 =
        // 26.
        if (Kind == IndicatorKind.Macd && P1 >= P2)
            return "Fast EMA must be shorter than Slow EMA.";
        // Equal step and maximum are allowed, for example K = K2 = 0.2.
        if (Kind == IndicatorKind.ParabolicSar && K2 < K)
            return "Maximum must not be below Step.";
        // Null is the valid result.
        return null;
    }

    /// <summary>
    /// Only the SAR label uses the invariant culture, so its decimal point does not follow the
    /// current culture. Bollinger's K uses the current culture, and the '0.#' format shows 2 as 2
    /// and keeps at most one decimal.
    /// </summary>
    public string Label => Kind switch
    {
        IndicatorKind.Sma => $"SMA({P1})",
        IndicatorKind.Ema => $"EMA({P1})",
        IndicatorKind.Bollinger => $"Bands({P1}, {K:0.#})",
        IndicatorKind.Rsi => $"RSI({P1})",
        IndicatorKind.Macd => $"MACD({P1}, {P2}, {P3})",
        IndicatorKind.Stochastic => $"Stoch({P1}, {P2}, {P3})",
        IndicatorKind.Atr => $"ATR({P1})",
        IndicatorKind.Adx => $"ADX({P1})",
        IndicatorKind.Cci => $"CCI({P1})",
        IndicatorKind.Ichimoku => $"Ichimoku({P1}, {P2}, {P3})",
        IndicatorKind.ParabolicSar => FormattableString.Invariant($"SAR({K:0.###}, {K2:0.###})"),
        IndicatorKind.Volumes => "Volumes",
        IndicatorKind.Obv => "OBV",
        IndicatorKind.Mfi => $"MFI({P1})",
        _ => Kind.ToString(),
    };
    /// <summary>
    /// Every listed default passes Problem; for example MACD has 12 &lt; 26, and the SAR step 0.02
    /// is below its maximum 0.2. A kind missing here throws, so a new IndicatorKind needs an entry.
    /// </summary>
    public static IndicatorConfig Default(IndicatorKind k, int colorIndex = 0) => k switch
    {
        IndicatorKind.Sma => new(k, P1: 20, ColorIndex: colorIndex),
        IndicatorKind.Ema => new(k, P1: 50, ColorIndex: colorIndex),
        IndicatorKind.Bollinger => new(k, P1: 20, K: 2, ColorIndex: colorIndex),
        IndicatorKind.Rsi => new(k, P1: 14, ColorIndex: colorIndex),
        IndicatorKind.Macd => new(k, P1: 12, P2: 26, P3: 9, ColorIndex: colorIndex),
        IndicatorKind.Stochastic => new(k, P1: 5, P2: 3, P3: 3, ColorIndex: colorIndex),
        IndicatorKind.Atr => new(k, P1: 14, ColorIndex: colorIndex),
        IndicatorKind.Adx => new(k, P1: 14, ColorIndex: colorIndex),
        IndicatorKind.Cci => new(k, P1: 14, ColorIndex: colorIndex),
        IndicatorKind.Ichimoku => new(k, P1: 9, P2: 26, P3: 52, ColorIndex: colorIndex),
		IndicatorKind.ParabolicSar => new(k, P1: 0, K: 0.02, K2: 0.2, ColorIndex: colorIndex),
        IndicatorKind.Volumes => new(k, P1: 0, ColorIndex: colorIndex),
        IndicatorKind.Obv => new(k, P1: 0, ColorIndex: colorIndex),
        IndicatorKind.Mfi => new(k, P1: 14, ColorIndex: colorIndex),
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };

    /// <summary>
    /// Unlike Default, an unlisted kind does not throw here but shows its enum name.
    /// </summary>
    public static string DisplayName(IndicatorKind k) => k switch
    {
        IndicatorKind.Sma => "Moving Average (simple)",
        IndicatorKind.Ema => "Moving Average (exponential)",
        IndicatorKind.Bollinger => "Bollinger Bands",
        IndicatorKind.Rsi => "Relative Strength Index",
        IndicatorKind.Macd => "MACD",
        IndicatorKind.Stochastic => "Stochastic Oscillator",
        IndicatorKind.Atr => "Average True Range",
        IndicatorKind.Adx => "Average Directional Index",
        IndicatorKind.Cci => "Commodity Channel Index",
        IndicatorKind.Ichimoku => "Ichimoku Kinko Hyo",
        IndicatorKind.ParabolicSar => "Parabolic SAR",
        IndicatorKind.Volumes => "Volumes",
        IndicatorKind.Obv => "On Balance Volume",
        IndicatorKind.Mfi => "Money Flow Index",
        _ => k.ToString(),
    };
}
