using System.Globalization;

namespace Zalnolin.Terminal.Charts;

/// <summary>One numeric indicator parameter, bound to whichever IndicatorConfig field holds it — so the settings
/// dialog and the "last used" preset are written once for all indicators.</summary>
public sealed record IndicatorParam(string Name, ParamField Field, double Min, double Max, int Decimals = 0)
{
    /// <summary>
    /// Any field other than P1, P2, P3 or K falls through to K2, so a new ParamField value added
    /// later would silently read K2.
    /// </summary>
    public double Get(IndicatorConfig c) => Field switch
    {
        ParamField.P1 => c.P1,
        ParamField.P2 => c.P2,
        ParamField.P3 => c.P3,
        ParamField.K => c.K,
        _ => c.K2
    };

    /// <summary>
    /// P1–P3 are integer periods, so the cast truncates toward zero: 14.9 becomes 14. K and K2 keep
    /// the fraction.
    /// </summary>
    public IndicatorConfig Set(IndicatorConfig c, double v) => Field switch
    {
        ParamField.P1 => c with { P1 = (int)v },
        ParamField.P2 => c with { P2 = (int)v },
        ParamField.P3 => c with { P3 = (int)v },
        ParamField.K => c with { K = v },
        _ => c with { K2 = v }
    };

    /// <summary>
    /// With Decimals = 2 the format is "0.##", so 0.02 prints as "0.02" and 2.0 prints as "2", dot
    /// separated in every culture.
    /// </summary>
    public string Format(double v) => v.ToString(Decimals == 0 ? "0" : "0." + new string('#', Decimals), CultureInfo.InvariantCulture);
}
