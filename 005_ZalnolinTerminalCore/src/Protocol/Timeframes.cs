namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>The closed timeframe vocabulary (TERMINAL-SERVER.md §3). Labels/codes follow the
/// web app's chart cluster; MN1's *wire* value is "MN" (daemon is_known_tf). Both strict sides
/// reject anything else with TF_UNKNOWN, so clients must never send a free-form period.</summary>
public static class Timeframes
{
    /// <summary>The selector for a chart tab: every timeframe, in the enum's declared order.</summary>
    public static readonly Timeframe[] All = Enum.GetValues<Timeframe>();

    /// <summary>
    /// MN1 is the only timeframe whose wire name differs from its enum name.
    /// </summary>
    public static string ToWire(this Timeframe tf) => tf == Timeframe.MN1 ? "MN" : tf.ToString();
    public static string Label(this Timeframe tf) => tf.ToString();

    /// <summary>One candle width in minutes (MT5 TIMEFRAME_* codes reuse these numbers).</summary>
    public static int Minutes(this Timeframe tf) => tf switch
    {
        Timeframe.M1 => 1,
        Timeframe.M5 => 5,
        Timeframe.M15 => 15,
        Timeframe.M30 => 30,
        Timeframe.H1 => 60,
        Timeframe.H4 => 240,
        Timeframe.D1 => 1440,
        Timeframe.W1 => 10080,
        Timeframe.MN1 => 43200,
        _ => throw new ArgumentOutOfRangeException(nameof(tf)),
    };

    /// <summary>
    /// Only "MN" is accepted for MN1; "MN1" also parses through Enum.TryParse.
    /// </summary>
    public static bool TryParseWire(string s, out Timeframe tf)
    {
        if (s == "MN") { tf = Timeframe.MN1; return true; }
        // IsDefined rejects numeric strings such as "7", which Enum.TryParse would otherwise
        // accept as undefined values.
        return Enum.TryParse<Timeframe>(s, out tf) && Enum.IsDefined(tf);
    }
}
