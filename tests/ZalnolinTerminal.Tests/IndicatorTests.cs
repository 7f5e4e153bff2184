using Zalnolin.Terminal.Indicators;
using Xunit;

namespace Zalnolin.Terminal.Tests;

/// <summary>Each indicator against values worked out by hand.</summary>
public sealed class IndicatorTests
{
    private const double N = double.NaN;

    // Five bars; bar 3 gaps up past bar 2's close, so its true range (5) exceeds its own range (3),
    // and bar 4 is an outside bar whose down move (2) beats its up move (1).
    private static readonly double[] H = [10, 12, 11, 15, 16];
    private static readonly double[] L = [8, 9, 9, 12, 10];
    private static readonly double[] C = [9, 11, 10, 14, 12];

    private static void Near(double[] actual, params double[] expected)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (var i = 0; i < expected.Length; i++)
            Assert.True(double.IsNaN(expected[i]) ? double.IsNaN(actual[i]) : Math.Abs(actual[i] - expected[i]) < 1e-9,
                $"[{i}] expected {expected[i]}, got {actual[i]}");
    }

    [Fact]
    public void SmaAndEma()
    {
        Near(MovingAverages.Sma([1, 2, 3, 10, 4], 3), N, N, 2, 5, 17.0 / 3);
        Near(MovingAverages.Sma([N, 1, 2, 3], 2), N, N, 1.5, 2.5);
        // alpha 0.5, seeded with the mean of the first three: 2 → 6 → 5.
        Near(MovingAverages.Ema([1, 2, 3, 10, 4], 3), N, N, 2, 6, 5);
        // A leading NaN run is skipped: the seed moves one bar later.
        Near(MovingAverages.Ema([N, 1, 2, 3, 10], 3), N, N, N, 2, 6);
    }

    [Fact]
    public void BollingerUsesPopulationDeviation()
    {
        var b = Bollinger.Compute([1, 3, 2], 2, 2);
        Near(b.Middle, N, 2, 2.5);
        Near(b.Upper, N, 4, 3.5);
        Near(b.Lower, N, 0, 1.5);
    }

    [Fact]
    public void RsiWilder()
    {
        // Changes +1 −1 +2 +1: gains/losses 0.5/0.5 → 50, then 1.25/0.25 → 100 − 100/6, then 1.125/0.125 → 90.
        Near(Rsi.Compute([10, 11, 10, 12, 13], 2), N, N, 50, 100 - 100.0 / 6, 90);
    }

    [Fact]
    public void MacdLineSignalHistogram()
    {
        // EMA(1) is the close; EMA(2) is 1.5, 2.5, 7.5, 31/6. The signal is EMA(2) of the line from bar 1.
        var r = Macd.Compute([1, 2, 3, 10, 4], 1, 2, 2);
        Near(r.Line, N, 0.5, 0.5, 2.5, -7.0 / 6);
        Near(r.Signal, N, N, 0.5, 11.0 / 6, -1.0 / 6);
        Near(r.Histogram, N, N, 0, 2.0 / 3, -1);
    }

    [Fact]
    public void StochasticWithSlowing()
    {
        // kPeriod 2: close − LL = 3, 1, 5, 2 over ranges 4, 3, 6, 6 (bars 1..4); slowing 2 sums pairs.
        var r = Stochastic.Compute(H, L, C, 2, 2, 2);
        Near(r.K, N, N, 400.0 / 7, 200.0 / 3, 175.0 / 3);
        Near(r.D, N, N, N, (400.0 / 7 + 200.0 / 3) / 2, 62.5);
    }

    [Fact]
    public void AtrWilder()
    {
        // True ranges of bars 1..4: 3, 2, 5, 6.
        Near(Atr.Compute(H, L, C, 2), N, N, 2.5, 3.75, 4.875);
    }

    [Fact]
    public void AdxWilder()
    {
        // +DM 2, 0, 4, 0 and −DM 0, 0, 0, 2; Wilder sums of TR 5, 7.5, 9.75, of +DM 2, 5, 2.5, of −DM 0, 0, 2.
        var r = Adx.Compute(H, L, C, 2);
        Near(r.PlusDi, N, N, 40, 200.0 / 3, 250 / 9.75);
        Near(r.MinusDi, N, N, 0, 0, 200 / 9.75);
        // DX 100, 100, 100/9; ADX seeds at 2p−1 = 3 with their mean.
        Near(r.Adx, N, N, N, 100, 500.0 / 9);
    }

    [Fact]
    public void CciOfTypicalPrice()
    {
        // Typical prices 9, 32/3, 10, 41/3, 38/3.
        Near(Cci.Compute(H, L, C, 3), N, N, 12.5, 100, 500.0 / 19);
    }

    [Fact]
    public void IchimokuSpansShiftedForwardChikouBack()
    {
        var r = Ichimoku.Compute(H, L, C, 1, 2, 3);
        Near(r.Tenkan, 9, 10.5, 10, 13.5, 13);
        Near(r.Kijun, N, 10, 10.5, 12, 13);
        Near(r.SpanA, N, N, N, 10.25, 10.25);
        Near(r.SpanB, N, N, N, N, 10);
        Near(r.Chikou, 10, 14, 12, N, N);
    }

    [Fact]
    public void ParabolicSarRunsReversesAndReversesBack()
    {
        // Long from low[0] (the step is clamped to the lows); bar 2's new high lifts AF to 0.4, so bar
        // 3's stop is 8 + 0.4·6. Outside bar 4 breaks the stop: short at the old extreme 14, raised to
        // its own high 15, where the next steps stay clamped. Bar 7 breaks 11.8 and flips long at the
        // extreme 7, lowered to its own low 6.5.
        double[] h = [10, 12, 14, 13, 15, 11, 11.5, 13];
        double[] l = [8, 11, 13, 12, 9, 7, 10, 6.5];
        Near(ParabolicSar.Compute(h, l, h, 0.2, 0.4), N, 8, 8, 10.4, 15, 15, 15, 6.5);
    }

    private static double[][] All(double[] h, double[] l, double[] c, int p)
    {
        var b = Bollinger.Compute(c, p);
        var m = Macd.Compute(c, p, p + 1, p);
        var s = Stochastic.Compute(h, l, c, p, p, p);
        var a = Adx.Compute(h, l, c, p);
        var i = Ichimoku.Compute(h, l, c, p, p, p);
        return [MovingAverages.Sma(c, p), MovingAverages.Ema(c, p), b.Upper, b.Middle, b.Lower, Rsi.Compute(c, p),
            m.Line, m.Signal, m.Histogram, s.K, s.D, Atr.Compute(h, l, c, p), a.Adx, a.PlusDi, a.MinusDi,
            Cci.Compute(h, l, c, p), i.Tenkan, i.Kijun, i.SpanA, i.SpanB, i.Chikou];
    }

    [Fact]
    public void EmptyShortAndBadPeriods()
    {
        Assert.All(All([], [], [], 3), a => Assert.Empty(a));
        // Two bars against period 3: right length, nothing computed, nothing thrown.
        Assert.All(All([2, 3], [1, 2], [1.5, 2.5], 3), a => { Assert.Equal(2, a.Length); Assert.All(a, v => Assert.True(double.IsNaN(v))); });
        Assert.Empty(ParabolicSar.Compute([], [], []));
        Near(ParabolicSar.Compute([2], [1], [1.5]), N);

        Action[] zero =
        [
            () => MovingAverages.Guard(0), () => MovingAverages.Sma(C, 0), () => MovingAverages.Ema(C, 0),
            () => Bollinger.Compute(C, 0), () => Rsi.Compute(C, 0), () => Macd.Compute(C, 12, 26, 0),
            () => Stochastic.Compute(H, L, C, 5, 3, 0), () => Atr.Compute(H, L, C, 0), () => Adx.Compute(H, L, C, 0),
            () => Cci.Compute(H, L, C, 0), () => Ichimoku.Compute(H, L, C, 9, 0, 52), () => VolumeIndicators.Mfi(H, L, C, C, 0),
        ];
        Assert.All(zero, f => Assert.Throws<ArgumentOutOfRangeException>(f));
    }

    [Fact]
    public void FlatPricesGiveDefinedValuesNotNaN()
    {
        double[] f = [5, 5, 5, 5, 5, 5];
        Near(Rsi.Compute(f, 2), N, N, 50, 50, 50, 50);
        Near(Stochastic.Compute(f, f, f, 2, 1, 1).K, N, 50, 50, 50, 50, 50);
        Near(Cci.Compute(f, f, f, 2), N, 0, 0, 0, 0, 0);
        var a = Adx.Compute(f, f, f, 2);
        Near(a.PlusDi, N, N, 0, 0, 0, 0);
        Near(a.Adx, N, N, N, 0, 0, 0);
        Near(Bollinger.Compute(f, 2).Upper, N, 5, 5, 5, 5, 5);
    }
}
