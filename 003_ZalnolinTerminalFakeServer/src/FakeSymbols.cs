/*
 * Defines the fake broker's instrument catalogue. It holds a fixed list of 26 real-named symbols,
 * most forex pairs built through a shared helper, and can pad that list with generated synthetic
 * symbols up to a requested count.
 */
namespace Zalnolin.Terminal.FakeServer;

/// <summary>
/// A fake-broker symbol set (26 symbols) spanning forex majors and crosses, metals, energy,
/// stock indices and crypto. Per-category contract sizes and per-symbol bid starting prices
/// are plausible approximations, not live, verified quotes.
/// </summary>
public static class FakeSymbols
{
    /// <summary>
    /// Fills in the values every forex pair shares: description "{b} vs {q}", category "forex",
    /// contract size 100000, lots from 0.01 to 100 in 0.01 steps, 20 stops-level points and
    /// leverage 500. Only name, currencies, digits, start price, spread and an optional volatility
    /// (default 0.07) differ per pair.
    /// </summary>
    private static FakeSymbol Fx(string name, string b, string q, int digits, decimal start, long spread, double vol = 0.07) =>
        new(name, $"{b} vs {q}", "forex", b, q, digits, 100000m, 0.01m, 100m, 0.01m, spread, 20, 500, start, vol);

    /// <summary>
    /// The first 14 entries come from Fx. The rest call the constructor positionally in the same
    /// argument order that WithSynthetic names explicitly, so any new entry must keep that order.
    /// </summary>
    public static readonly IReadOnlyList<FakeSymbol> All = new[]
    {
        Fx("EURUSD", "EUR", "USD", 5, 1.08500m, 12),
        Fx("GBPUSD", "GBP", "USD", 5, 1.29000m, 14, 0.08),
        Fx("USDJPY", "USD", "JPY", 3, 150.50m, 14, 0.09),
        Fx("USDCHF", "USD", "CHF", 5, 0.88000m, 16),
        Fx("AUDUSD", "AUD", "USD", 5, 0.65000m, 14, 0.08),
        Fx("NZDUSD", "NZD", "USD", 5, 0.59500m, 18, 0.08),
        Fx("USDCAD", "USD", "CAD", 5, 1.37000m, 16),
        Fx("EURGBP", "EUR", "GBP", 5, 0.84200m, 16, 0.06),
        Fx("EURJPY", "EUR", "JPY", 3, 163.30m, 20, 0.09),
        Fx("GBPJPY", "GBP", "JPY", 3, 194.10m, 28, 0.10),
        Fx("AUDJPY", "AUD", "JPY", 3, 97.80m, 24, 0.10),
        Fx("EURCHF", "EUR", "CHF", 5, 0.95500m, 20, 0.06),
        Fx("EURAUD", "EUR", "AUD", 5, 1.67000m, 24, 0.07),
        Fx("GBPAUD", "GBP", "AUD", 5, 1.98500m, 30, 0.08),

        new FakeSymbol("XAUUSD",  "Gold vs US Dollar", "metals",  "XAU", "USD", 2, 100m,   0.01m, 50m,  0.01m, 25, 50, 200, 2650.0m, 0.14),
        new FakeSymbol("XAGUSD",  "Silver vs US Dollar", "metals", "XAG", "USD", 3, 5000m,  0.01m, 50m,  0.01m, 30, 50, 200,   31.0m, 0.25),
        new FakeSymbol("USOIL",   "US Crude Oil", "energy", "USOIL", "USD", 2, 1000m, 0.01m, 50m, 0.01m, 4, 30, 100, 72.5m, 0.32),

        new FakeSymbol("US30",    "Dow Jones 30", "indices", "US30",    "USD", 1,   1m, 0.1m, 200m, 0.1m, 25, 50, 100, 42000m, 0.15),
        new FakeSymbol("NAS100",  "Nasdaq 100", "indices",   "NAS100",  "USD", 1,   1m, 0.1m, 200m, 0.1m, 18, 50, 100, 20500m, 0.20),
        new FakeSymbol("SPX500",  "S&P 500", "indices",      "SPX500",  "USD", 1,   1m, 0.1m, 200m, 0.1m,  6, 30, 100,  5900m, 0.15),
        new FakeSymbol("GER40",   "DAX 40 (EUR)", "indices", "GER40",   "EUR", 1,   1m, 0.1m, 200m, 0.1m, 12, 40, 100, 19200m, 0.16),
        new FakeSymbol("UK100",   "FTSE 100 (GBP)", "indices","UK100",  "GBP", 1,   1m, 0.1m, 200m, 0.1m, 12, 40, 100,  8200m, 0.13),

        new FakeSymbol("BTCUSD",  "Bitcoin vs US Dollar", "crypto",  "BTC", "USD", 2,  1m, 0.01m, 20m,  0.01m, 3000, 5000, 50, 68000m, 0.55),
        new FakeSymbol("ETHUSD",  "Ethereum vs US Dollar", "crypto", "ETH", "USD", 2,  1m, 0.01m, 200m, 0.01m,  300, 500, 50,  2500m, 0.70),
        new FakeSymbol("SOLUSD",  "Solana vs US Dollar", "crypto",   "SOL", "USD", 2, 10m, 0.01m, 500m, 0.01m,   15, 50, 50,   160m, 0.85),
        new FakeSymbol("LTCUSD",  "Litecoin vs US Dollar", "crypto", "LTC", "USD", 2, 10m, 0.01m, 500m, 0.01m,   12, 50, 50,    70m, 0.75),
    };

    /// <summary>
    /// Pads the curated real-symbol list out to <paramref name="total"/> with synthetic
    /// instruments for request-density stress while keeping the default catalogue readable.
    /// </summary>
    public static IReadOnlyList<FakeSymbol> WithSynthetic(int total)
    {
        // Copies into a new list so that adding synthetic entries never changes All.
        var list = All.ToList();
        // Starts counting at the curated count (26), so synthetic names begin at SYN026 and do not
        // collide with the curated names. If total is 26 or less, the loop never runs and the
        // curated list is returned untruncated. The start price rises 0.001 per index, e.g. i=26
        // gives 1.026.
        for (int i = list.Count; i < total; i++)
            list.Add(new FakeSymbol(
                Name: $"SYN{i:000}", Description: $"Synthetic {i}", Category: "synthetic",
                Base: "SYN", Quote: "USD", Digits: 5, ContractSize: 100000m, MinLot: 0.01m, MaxLot: 100m, LotStep: 0.01m,
                SpreadPoints: 15, StopsLevelPoints: 20, MaxLeverage: 100, StartPrice: 1.0000m + i / 1000m, VolAnnual: 0.1));
        // A caller asking for 30 gets the 26 curated symbols plus SYN026 to SYN029, in that order.
        return list;
    }
}
