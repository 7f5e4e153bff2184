using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.FakeServer;

// One designed little broker: a price model the server reads prices, streaming ticks and candle
// history from, so the terminal behaves like it is connected to a real one.
public sealed class FakeMarket
{
    /// <summary>
    /// Single shared generator for the live walk, seeded once, so a given seed and step order
    /// replays the same tick sequence.
    /// </summary>
    private readonly Random _rng;
    private readonly long[] _mid;          // current mid, in integer points, per symbol
    private readonly long[] _pow;          // 10^digits, per symbol
    private readonly double _tickScale;

    public FakeMarket(IReadOnlyList<FakeSymbol> symbols, int seed, Func<long> nowMs, double tickScale = 6.0)
    {
        Symbols = symbols;
        _rng = new Random(seed);
        Seed = seed;
        _nowMs = nowMs;
        _tickScale = tickScale;
        _pow = symbols.Select(s => Pow10(s.Digits)).ToArray();
        // Start prices become integer points on the symbol grid; the cast truncates, so 1.234567
        // with 5 digits gives 123456.
        _mid = symbols.Select((s, i) => (long)(s.StartPrice * _pow[i])).ToArray();
    }

    public IReadOnlyList<FakeSymbol> Symbols { get; }
    public int Seed { get; }
    private readonly Func<long> _nowMs;
    public long NowMs => _nowMs();

    public int IndexOf(string name)
    {
        for (var i = 0; i < Symbols.Count; i++) if (Symbols[i].Name == name) { return i; }

        return -1;
    }

    public long Mid(int i) => _mid[i];
    /// <summary>
    /// Integer halving rounds down, so an odd spread of 3 puts bid one point below mid and ask two
    /// above.
    /// </summary>
    public long Bid(int i) => _mid[i] - Symbols[i].SpreadPoints / 2;
    public long Ask(int i) => Bid(i) + Symbols[i].SpreadPoints;

    public decimal BidPrice(int i) => ToPrice(Bid(i), i);
    public decimal AskPrice(int i) => ToPrice(Ask(i), i);

    public decimal ToPrice(long points, int i) => Norm(points / (decimal)_pow[i]);

    // ---------------------------------------------------------------------------------------------
    // Price walk. Returns the symbols that ticked this step, so the server can push exactly those.
    // ---------------------------------------------------------------------------------------------
    public List<int> Step(double moveProbability = 0.55)
    {
        var moved = new List<int>();
        for (var i = 0; i < Symbols.Count; i++)
        {
            if (_rng.NextDouble() > moveProbability) { continue; }

            var s = Symbols[i];
            // Volatility proxy: fraction of the annual move, scaled back up to "per tick" so the designed
            // instruments still visibly move within a test session.
            var sigma = _mid[i] * s.VolAnnual * Math.Sqrt(1.0 / (365.0 * 24 * 3600 * 10)) * _tickScale;
            // A floor of 0.6 points keeps low-volatility symbols moving; a zero result is forced
            // to plus or minus one point so every reported tick changes the mid.
            var delta = (long)Math.Round(Gauss() * Math.Max(sigma, 0.6));
            if (delta == 0) { delta = _rng.Next(2) == 0 ? -1 : 1; }

            // The mid never falls below four spreads, which keeps the bid positive.
            _mid[i] = Math.Max(s.SpreadPoints * 4, _mid[i] + delta);
            moved.Add(i);
        }

        return moved;
    }

    public void SetMid(int i, long mid) => _mid[i] = mid;

    // ---------------------------------------------------------------------------------------------
    // Candle history. A random path with noise, a small drift and a two-sine overlay, for EVERY
    // timeframe, cached per (symbol, timeframe) so a given window is always identical — the replay needs
    // that. Prices are quantised onto the symbol grid.
    // ---------------------------------------------------------------------------------------------
    private readonly Dictionary<(int Symbol, Timeframe Timeframe), CandleDto[]> _candles = new();

    public CandleDto[] Candles(int i, Timeframe tf, int limit, long? before)
    {
        if (!_candles.TryGetValue((i, tf), out var all))
        {
            // Built once per symbol and timeframe and reused, so paging with the same before value
            // returns identical bars.
            _candles[(i, tf)] = all = Generate(i, tf, 5000);
        }

        var end = all.Length;
        if (before is { } b)
        {
            // Keeps only candles strictly older than the cursor; if none qualify, end is 0 and an
            // empty array is returned.
            end = Array.FindLastIndex(all, c => c.T < b) + 1;
        }

        var start = Math.Max(0, end - limit);
        return all[start..end];
    }

    private CandleDto[] Generate(int i, Timeframe tf, int count)
    {
        var s = Symbols[i];
        // Seed depends on name, timeframe and market seed only, not on the live walk, so history
        // is repeatable across runs.
        var rng = new Random(StableHash(s.Name) * 31 + (int)tf * 7919 + Seed);
        var pow = _pow[i];
        var sigma = (double)s.StartPrice * pow * s.VolAnnual *
                    Math.Sqrt(Timeframes.Minutes(tf) / (365.0 * 24 * 60));

        var rows = new CandleDto[count];
        var open = (long)(s.StartPrice * pow);
        var t = BucketStart(NowMs, tf);
        var drift = (rng.NextDouble() - 0.5) * 0.08 * sigma;

        // Generated backwards from the current bucket, so the last row is the open bar and each
        // close becomes the previous bar's open.
        for (var k = count - 1; k >= 0; k--)
        {
            // Weekend buckets are skipped by stepping back, so non-crypto series show Friday
            // directly before Monday.
            while (!s.TradesWeekends && tf < Timeframe.W1 && IsWeekend(t)) // FX has no weekend bars
            {
                t = Previous(t, tf);
            }

            // drift + oscillating overlay + noise → a close a few points off the previous one
            var trend = Math.Sin(k / 37.0) * 0.35 * sigma + Math.Sin(k / 11.0) * 0.20 * sigma;
            var close = open - (long)Math.Round(Gauss(rng) * sigma + drift + trend);
            close = Math.Max(s.SpreadPoints * 4, close);

            var hi = Math.Max(close, open) + (long)Math.Round(Math.Abs(Gauss(rng)) * sigma * 0.45);
            var lo = Math.Min(close, open) - (long)Math.Round(Math.Abs(Gauss(rng)) * sigma * 0.45);
            lo = Math.Max(1, lo);

            var volume = Math.Round((decimal)(60.0 + rng.NextDouble() * 400.0 * Math.Sqrt(Timeframes.Minutes(tf))));

            rows[k] = new CandleDto(t, ToPrice(close, i), ToPrice(hi, i), ToPrice(lo, i), ToPrice(open, i), volume);
            open = close;
            t = Previous(t, tf);
        }

        return rows;
    }

    public static long BucketStart(long ms, Timeframe tf)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return tf switch
        {
            Timeframe.D1 => new DateTimeOffset(dt.Year, dt.Month, dt.Day, 0, 0, 0, TimeSpan.Zero)
                .ToUnixTimeMilliseconds(),
            Timeframe.W1 => new DateTimeOffset(dt.Year, dt.Month, dt.Day, 0, 0, 0, TimeSpan.Zero)
                .AddDays(-(((int)dt.DayOfWeek + 6) % 7)).ToUnixTimeMilliseconds(),
            Timeframe.MN1 => new DateTimeOffset(dt.Year, dt.Month, 1, 0, 0, 0, TimeSpan.Zero)
                .ToUnixTimeMilliseconds(),
            _ => ms / (Timeframes.Minutes(tf) * 60_000L) * (Timeframes.Minutes(tf) * 60_000L),
        };
    }

    private static long Previous(long t, Timeframe tf)
        => tf == Timeframe.MN1
            ? DateTimeOffset.FromUnixTimeMilliseconds(t).AddMonths(-1).ToUnixTimeMilliseconds()
            : t - Timeframes.Minutes(tf) * 60_000L;

    private static bool IsWeekend(long t)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(t).DayOfWeek;
        return d is DayOfWeek.Sunday or DayOfWeek.Saturday;
    }

    private double Gauss() => Gauss(_rng);

    private static double Gauss(Random r)
    {
        // Box–Muller.
        var u1 = 1.0 - r.NextDouble();
        var u2 = r.NextDouble();
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    private static int StableHash(string s)
    {
        unchecked
        {
            var h = 17;
            foreach (var c in s) { h = h * 31 + c; }

            // Masked to 30 bits so the seed arithmetic stays within int range for small timeframe
            // and seed values.
            return h & 0x3fffffff;
        }
    }

    private static long Pow10(int n)
    {
        var r = 1L;
        for (var i = 0; i < n; i++) { r *= 10; }

        return r;
    }

    /// <summary>
    /// Dividing by 1 with 28 decimal places strips trailing zeros, so 1.50000 becomes 1.5.
    /// </summary>
    public static decimal Norm(decimal d) => d / 1.0000000000000000000000000000m;
}
