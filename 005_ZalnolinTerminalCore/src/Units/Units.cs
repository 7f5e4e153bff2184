using System.Globalization;
using System.Numerics;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.Units;

// =============================================================================
// SCALED INTEGERS  --  the responsible way to do money and prices
// -----------------------------------------------------------------------------
// On the wire an amount is a decimal string. Inside this client an amount is a
// scaled integer (an i64 in spirit): the whole number of 1e-scale units.
// 37 cents at scale 2 is 37.
//
// This is the scaled-integer decimal type. We don't use float doubles because
//      0.1 + 0.2 != 0.3.
//
// THE ONE ROUND MODE
//   Where a value has to be rounded it is rounded once, at the point of
//   introducing the scale, and everything after is exact integer arithmetic.
//   Rounding differently in different copies of the client would hand two users
//   two different P&L for the same trade.  -- That's a no no.
//   The default `Rounding` is HALF-EVEN. The other modes are there for callers
//   that follow a stated rule, e.g. snapping a volume down onto the lot step.
//
// Intermediates are BigInteger, so a multiply before a divide never overflows.
// =============================================================================

public sealed class UnitsRangeException : ArgumentException
{
    public UnitsRangeException(string message) : base(message) { }
}

/// <summary>The generic scaled-integer core.</summary>
public static class Scaled
{
    internal static readonly decimal[] Pow10Dec = BuildPow10Dec();

    private static decimal[] BuildPow10Dec()
    {
        var p = new decimal[29];     // 10^0..10^28 exactly representable in decimal
        p[0] = 1m;
        for (var i = 1; i < p.Length; i++) p[i] = p[i - 1] * 10m;
        return p;
    }

    private static readonly BigInteger[] Pow10Big = Enumerable.Range(0, 40)
        .Select(i => BigInteger.Pow(10, i)).ToArray();

    public static BigInteger Pow10(int n) => n < Pow10Big.Length ? Pow10Big[n] : BigInteger.Pow(10, n);

    // ---------------------------------------------------------------------
    // Exact division of integers, with the round the caller names. `n / d` with
    // BOTH IN INTEGERS, so the only rounding anywhere in the client is, here.
    // ---------------------------------------------------------------------
    public static long DivRound(long n, long d, Rounding mode = Rounding.HalfEven)
        => (long)DivRound((BigInteger)n, (BigInteger)d, mode);

    public static BigInteger DivRound(BigInteger n, BigInteger d, Rounding mode = Rounding.HalfEven)
    {
        // Zero is rejected before any division, so every mode below sees a positive divisor.
        if (d.IsZero) throw new UnitsRangeException("division by zero");
        // Moving the sign onto n keeps d positive, so the remainder tests below only need n's
        // sign. Example: 7 / -2 is handled as -7 / 2.
        if (d.Sign < 0) { n = -n; d = -d; }               // quotient sign = sign(n)

        // DivRem truncates toward zero and r carries n's sign: -7 / 2 gives q = -3, r = -1.
        var q = BigInteger.DivRem(n, d, out var r);       // truncated toward 0
        // An exact quotient needs no rounding in any mode, so the mode is not checked at all.
        if (r.IsZero) return q;

        var negative = n.Sign < 0;
        // qOut is the neighbour one step further from zero: -4 for q = -3, 4 for q = 3.
        var qOut = negative ? q - 1 : q + 1;              // |q| + 1 away from zero
        // Comparing 2|r| with d finds the half without a fraction: for -7 / 2, 2 equals 2, a tie.
        var twice = BigInteger.Abs(r) * 2;

        // For -7 / 2 (-3.5): Down -3, Up -4, Floor -4, Ceil -3, HalfUp -4, HalfEven -4 (since -3
        // is odd).
        return mode switch
        {
            Rounding.Down  => q,                                          // trunc to 0
            Rounding.Up    => qOut,                                       // away from 0
            Rounding.Floor => negative ? q - 1 : q,                       // to -inf
            Rounding.Ceil  => negative ? q : q + 1,                       // to +inf
            Rounding.HalfUp => twice >= d ? qOut : q,                    // ties away from 0
            Rounding.HalfEven => twice > d ? qOut : twice < d ? q
                                  : (q.IsEven ? q : qOut),               // ties to even
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }

    // ---------------------------------------------------------------------
    // Introducing the scale: parse a DECIMAL STRING (integer.fraction) into
    // round(value * 10^scale) in the given Rounding. With no mode, more fraction
    // digits than the scale is an error. No thousand separators. JSON
    // numbers must never pass through float...
    // ---------------------------------------------------------------------
    public static long Parse(string s, int scale, Rounding? mode = null) => (long)ParseBig(s, scale, mode);

    public static BigInteger ParseBig(string s, int scale, Rounding? mode = null)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Whitespace around the number is allowed, but nothing inside it: one optional sign,
        // digits, then an optional dot and digits.
        var p = s.Trim();
        var i = 0;
        var sign = BigInteger.One;
        if (i < p.Length && (p[i] is '+' or '-')) { if (p[i] == '-') sign = BigInteger.MinusOne; i++; }

        var start = i;
        while (i < p.Length && p[i] is >= '0' and <= '9') i++;
        var ip = p[start..i];
        var fp = "";
        // At least one integer digit is required, so ".5" and "-" are rejected.
        if (ip.Length == 0) throw new UnitsRangeException($"not a decimal number: \"{s}\"");

        if (i < p.Length && p[i] == '.')
        {
            start = ++i;
            while (i < p.Length && p[i] is >= '0' and <= '9') i++;
            fp = p[start..i];
            // A trailing dot with no digits, such as "5.", is rejected.
            if (fp.Length == 0) throw new UnitsRangeException($"not a decimal number: \"{s}\"");
        }
        // Anything left over (a second dot, separators, an exponent) makes the whole string
        // invalid.
        if (i != p.Length) throw new UnitsRangeException($"not a decimal number: \"{s}\"");

        // Up to scale fraction digits need no rounding: "1.2" at scale 2 is 1 * 100 + 20 = 120.
        if (fp.Length <= scale)
        {
            // When scale is 0 and there is no fraction, PadRight gives an empty string, so "0" is
            // parsed in its place.
            var q = BigInteger.Parse(ip, CultureInfo.InvariantCulture) * Pow10(scale)
                    + BigInteger.Parse(fp.PadRight(scale, '0') is { Length: > 0 } padded ? padded : "0",
                        CultureInfo.InvariantCulture);
            return sign * q;
        }

        // More fraction digits than the scale need a mode; with none the value is refused rather
        // than silently cut.
        if (mode is not { } r)
            throw new UnitsRangeException($"\"{s}\" has more than {scale} decimals");
        var digits = BigInteger.Parse(ip + fp, CultureInfo.InvariantCulture);
        // The sign is applied before rounding, so Floor and Ceil act on the signed value. Example:
        // "1.23456" at scale 2, HalfEven gives 123456 / 10^3 = 123; "-0.5" at scale 0 gives 0 (tie
        // to even).
        return DivRound(sign * digits, Pow10(fp.Length - scale), r);
    }

    // ---------------------------------------------------------------------
    // Printing: integerPart + "." + fractionPadded to scale decimals. ","
    // separators would go here in the locale layer, not in the core.
    // ---------------------------------------------------------------------
    public static string Format(long v, int scale) => Format((BigInteger)v, scale);

    public static string Format(BigInteger v, int scale)
    {
        var neg = v.Sign < 0;
        // The magnitude is split and the minus sign added back, so -5 at scale 2 prints "-0.05"
        // and not "0.-5".
        var a = BigInteger.Abs(v);
        var p10 = Pow10(scale);
        var whole = BigInteger.DivRem(a, p10, out var frac);
        var ip = (neg ? "-" : "") + whole.ToString(CultureInfo.InvariantCulture);
        // The fraction is zero-padded on the left: 5 at scale 2 is "0.05".
        return scale <= 0 ? ip : ip + "." + frac.ToString(CultureInfo.InvariantCulture).PadLeft(scale, '0');
    }

    /// <summary>The shortest round-trip text of a double, written out as a plain decimal
    /// string without an exponent.</summary>
    public static string DecimalFromNumber(double x)
    {
        if (!double.IsFinite(x)) throw new UnitsRangeException($"not a finite number: {x}");
        // Zero is answered directly, so negative zero prints as "0" and not "-0".
        if (x == 0d) return "0";

        // "R" gives the shortest text that parses back to the same double, which may use an
        // exponent.
        var text = x.ToString("R", CultureInfo.InvariantCulture);
        var ePos = text.IndexOfAny(new[] { 'E', 'e' });
        if (ePos < 0) return text;

        var sign = text[0] == '-' ? "-" : "";
        var mantissa = text[sign.Length..ePos];
        var exp = int.Parse(text[(ePos + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var dot = mantissa.IndexOf('.');
        var digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        // The exponent is corrected for the digits moved out of the fraction. Example: "1.5E-07"
        // gives digits "15" and exponent -8.
        exp -= dot < 0 ? 0 : mantissa.Length - dot - 1;
        // A non-negative exponent only appends zeros: "1E+20" becomes 1 followed by 20 zeros.
        if (exp >= 0) return sign + digits + new string('0', exp);

        // point is where the dot lands in digits. For "15" and -8 it is -6, so the result is "0."
        // + six zeros + "15" = 0.00000015.
        var point = digits.Length + exp;
        return sign + (point > 0
            ? digits[..point] + "." + digits[point..]
            : "0." + new string('0', -point) + digits);
    }

    // ---------------------------------------------------------------------
    // Bridging inputs: a double goes through its round-trip decimal text, never
    // through float arithmetic (0.1+0.2=0.30000000000000004); strings are the contract.
    // ---------------------------------------------------------------------
    public static long From(double x, int scale, Rounding? mode = null) =>
        Parse(DecimalFromNumber(x), scale, mode);

    public static long From(string x, int scale, Rounding? mode = null) => Parse(x, scale, mode);

    public static long From(decimal x, int scale, Rounding? mode = null)
    {
        // Scales above 28 have no exact decimal power and always go through the string path.
        if (scale < Pow10Dec.Length)
        {
            var exact = x * Pow10Dec[scale];
            var floored = decimal.Truncate(exact);
            // Fast path: 1.25m at scale 2 is 125.00 with no fraction and is returned as it is.
            // Otherwise the text is parsed with the caller's mode.
            if (floored == exact) return (long)floored;     // already exact at this scale
        }
        return Parse(x.ToString(CultureInfo.InvariantCulture), scale, mode);
    }

    // ---------------------------------------------------------------------
    // Scaled -> decimal (display / API bridging up). exact for money, and for
    // prices while the decimal's width holds them.
    // ---------------------------------------------------------------------
    public static decimal ToDecimal(long v, int scale) => (decimal)v / Pow10Dec[scale];
}

/// <summary>Money: a plain scaled integer, no magnitude.</summary>
public static class Money
{
    public static long Parse(string s, int scale = 2, Rounding? mode = null) => Scaled.Parse(s, scale, mode);
    public static string Format(long v, int scale = 2) => Scaled.Format(v, scale);
}

/// <summary>Price: a scaled integer of 10^-digits at the instrument's fixed digits</summary>
public static class Price
{
    public static long Parse(string s, int digits, Rounding? mode = null) => Scaled.Parse(s, digits, mode);
    public static string Format(long v, int digits) => Scaled.Format(v, digits);
    public static long FromDecimal(decimal x, int digits) => Scaled.From(x, digits);
    public static decimal ToDecimal(long v, int digits) => Scaled.ToDecimal(v, digits);

    /// <summary>For the chart only: a plain double of a scaled price. Never feed the result back
    /// into a fill, a stop or anything that is sent/stored</summary>
    public static double ToChartDouble(long v, int digits) => (double)v / Math.Pow(10.0, digits);
}

/// <summary>Volume: lots × 10^4, i.e. whole steps of 0.0001 lot. Printed with at least two
/// decimals (2 → 2.00, 2.5 → 2.50, 0.125 → 0.125).</summary>
public static class Volume
{
    /// <summary>
    /// Volumes are counted in these steps, so 10000 is one lot and 1230 is 0.123 lot.
    /// </summary>
    public const long PerLot = 10000;   // 1 lot = 10,000 steps of 0.0001

    public static long ParseLots(string s, Rounding? mode = null) => Scaled.Parse(s, 4, mode);

    public static string FormatLots(long v)
    {
        var s = Scaled.Format(v, 4);
        // The four scale-4 decimals are cut back to two or three: "2.0000" to "2.00", "0.1250" to
        // "0.125".
        if (s.EndsWith("00", StringComparison.Ordinal)) return s[..^2];
        if (s.EndsWith('0')) return s[..^1];
        return s;
    }

    /// <summary>Snap a volume onto the instrument's lot step. Both integers.
    /// Mode: <c>Down</c> when placing an order (sell 0.123 with step 0.10 = 0.10,
    /// never above what the user asked), and <c>Up</c> when closing the whole
    /// remainder so no dust is left.</summary>
    public static long RoundToStep(long v, long step, Rounding mode = Rounding.Down)
    {
        if (step <= 0) throw new UnitsRangeException("lot step must be positive");
        // Example: 1230 with step 1000 in Down gives 1 * 1000 = 1000 (0.1 lot). checked throws
        // rather than wrapping when the product overflows long.
        return checked(Scaled.DivRound(v, step, mode) * step);
    }
}

/// <summary>Rates, etc: ppm, scale 6.</summary>
public static class Ppm
{
    /// <summary>
    /// Rates are held in millionths; this is 100%.
    /// </summary>
    public const long One = 1_000_000;

    /// <summary>A percent string into ppm: "2" = 2 percent = 20,000 ppm.
    /// More than four decimals is an error.</summary>
    public static long FromPercent(string s) => Scaled.Parse(s, 4);

    /// <summary>value x rate / ppm, ie for 2% of the balance. Big-enough multiply
    /// then divide, rounding half-to-even; the sole rounding.</summary>
    public static long Apply(long v, long rate, Rounding mode = Rounding.HalfEven) =>
        (long)Scaled.DivRound((BigInteger)v * rate, One, mode);
}
