using System.Globalization;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// How numbers and times read on screen: invariant digits, so a price never depends on the
/// machine's decimal separator; times are server time (UTC).
/// </summary>
public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string ExpiryFormat = "yyyy.MM.dd HH:mm";

    public static string Money(decimal v) => v.ToString("#,0.00", Inv);

    public static string MoneySigned(decimal v) => (v > 0 ? "+" : "") + Money(v);

    public static string Time(long ms) => Utc(ms).ToString("yyyy.MM.dd HH:mm:ss", Inv);

    public static string ServerTime(long ms) => Utc(ms).ToString("HH:mm:ss", Inv);

    /// <summary>At least two decimals: 0.5 reads 0.50, 0.125 stays 0.125.</summary>
    public static string Lots(decimal v) => v.ToString("0.00##", Inv);

    public static string PriceOf(decimal v, int digits) => v.ToString("F" + digits, Inv);

    /// <summary>No level, or a zero one, reads as a dash.</summary>
    public static string PriceOrDash(decimal? v, int digits) => v is { } p && p != 0 ? PriceOf(p, digits) : "—";

    public static string ExpiryField(long ms) => Utc(ms).ToString(ExpiryFormat, Inv);

    public static bool TryParseExpiry(string text, out long ms)
    {
        ms = 0;
        if (!DateTime.TryParseExact(text.Trim(), ExpiryFormat, Inv,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
            return false;
        ms = new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();
        return true;
    }

    private static DateTime Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
}
