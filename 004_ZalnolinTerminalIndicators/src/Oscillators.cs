using System;

namespace Zalnolin.Terminal.Indicators;

/// <summary>Relative Strength Index with Wilder smoothing, 0..100.</summary>
public static class Rsi
{
    public static double[] Compute(ReadOnlySpan<double> close, int period = 14)
    {
        MovingAverages.Guard(period);
        var len = close.Length;
        var output = MovingAverages.Nan(len);
        if (len <= period) return output;
        // The first averages are plain means of the gains and losses of bars 1..period; bar 0 has
        // no change, so output starts at index period.
        double gain = 0, loss = 0;
        for (var i = 1; i <= period; i++)
        {
            var change = close[i] - close[i - 1];
            gain += Math.Max(change, 0);
            loss += Math.Max(-change, 0);
        }
        gain /= period;
        loss /= period;
        output[period] = Value(gain, loss);
        for (var i = period + 1; i < len; i++)
        {
            var change = close[i] - close[i - 1];
            gain = (gain * (period - 1) + Math.Max(change, 0)) / period;
            loss = (loss * (period - 1) + Math.Max(-change, 0)) / period;
            output[i] = Value(gain, loss);
        }
        return output;
    }

    // No losses give 100, and no movement at all gives the neutral 50. Example: average gain 3,
    // average loss 1 gives 100 - 100/4 = 75.
    static double Value(double gain, double loss) => loss == 0 ? gain == 0 ? 50 : 100 : 100 - 100 / (1 + gain / loss);
}

/// <summary>MACD line, its signal line and the histogram between them, each sized to the input.</summary>
public readonly record struct MacdResult(double[] Line, double[] Signal, double[] Histogram);

/// <summary>Moving Average Convergence/Divergence.</summary>
public static class Macd
{
    public static MacdResult Compute(ReadOnlySpan<double> close, int fast = 12, int slow = 26, int signal = 9)
    {
        MovingAverages.Guard(fast);
        MovingAverages.Guard(slow);
        MovingAverages.Guard(signal);
        var fastEma = MovingAverages.Ema(close, fast);
        var slowEma = MovingAverages.Ema(close, slow);
        var line = new double[close.Length];
        // NaN until the slower EMA has seeded; fast >= slow is not refused here (the UI does that).
        for (var i = 0; i < line.Length; i++) line[i] = fastEma[i] - slowEma[i];
        // The signal is an EMA of the line, which skips the line's NaN warm-up.
        var signalLine = MovingAverages.Ema(line, signal);
        var histogram = new double[line.Length];
        for (var i = 0; i < line.Length; i++) histogram[i] = line[i] - signalLine[i];
        return new MacdResult(line, signalLine, histogram);
    }
}

/// <summary>Stochastic %K and %D, each sized to the input, 0..100.</summary>
public readonly record struct StochasticResult(double[] K, double[] D);

/// <summary>Stochastic Oscillator with slowing.</summary>
public static class Stochastic
{
    public static StochasticResult Compute(ReadOnlySpan<double> high, ReadOnlySpan<double> low, ReadOnlySpan<double> close,
        int kPeriod = 5, int dPeriod = 3, int slowing = 3)
    {
        MovingAverages.Guard(kPeriod);
        MovingAverages.Guard(dPeriod);
        MovingAverages.Guard(slowing);
        var len = close.Length;
        var fromLow = new double[len];
        var range = new double[len];
        for (var i = kPeriod - 1; i < len; i++)
        {
            double lowest = double.MaxValue, highest = double.MinValue;
            for (var j = i - kPeriod + 1; j <= i; j++) { lowest = Math.Min(lowest, low[j]); highest = Math.Max(highest, high[j]); }
            fromLow[i] = close[i] - lowest;
            range[i] = highest - lowest;
        }

        // Slowing sums the distances and the ranges over the last slowing bars before dividing;
        // slowing 1 is the fast %K. A flat window (zero range) gives the neutral 50.
        var k = MovingAverages.Nan(len);
        for (var i = kPeriod + slowing - 2; i < len; i++)
        {
            double num = 0, den = 0;
            for (var j = i - slowing + 1; j <= i; j++) { num += fromLow[j]; den += range[j]; }
            k[i] = den == 0 ? 50 : 100 * num / den;
        }
        return new StochasticResult(k, MovingAverages.Sma(k, dPeriod));
    }
}

/// <summary>Commodity Channel Index.</summary>
public static class Cci
{
    public static double[] Compute(ReadOnlySpan<double> high, ReadOnlySpan<double> low, ReadOnlySpan<double> close, int period = 14)
    {
        MovingAverages.Guard(period);
        var len = close.Length;
        var typical = new double[len];
        for (var i = 0; i < len; i++) typical[i] = (high[i] + low[i] + close[i]) / 3;
        var mean = MovingAverages.Sma(typical, period);
        var output = MovingAverages.Nan(len);
        for (var i = period - 1; i < len; i++)
        {
            double dev = 0;
            for (var j = i - period + 1; j <= i; j++) dev += Math.Abs(typical[j] - mean[i]);
            dev /= period;
            // A window of equal typical prices has no deviation and gives 0.
            output[i] = dev == 0 ? 0 : (typical[i] - mean[i]) / (0.015 * dev);
        }
        return output;
    }
}
