using System;

namespace Zalnolin.Terminal.Indicators;

/// <summary>Simple and exponential moving averages, plus the period check and warm-up fill every
/// calculator shares.</summary>
public static class MovingAverages
{
    /// <summary>Throws when a period is below 1; called first for every integer period.</summary>
    public static void Guard(int period)
    {
        if (period < 1) throw new ArgumentOutOfRangeException(nameof(period), period, "Period must be at least 1.");
    }

    /// <summary>A fresh array of NaN, the warm-up value; length 0 gives an empty array.</summary>
    public static double[] Nan(int length)
    {
        var output = new double[length];
        Array.Fill(output, double.NaN);
        return output;
    }

    /// <summary>Simple moving average of the last period values.</summary>
    public static double[] Sma(ReadOnlySpan<double> src, int period)
    {
        Guard(period);
        var output = Nan(src.Length);
        // Each window is summed afresh, so a NaN inside it gives NaN and a NaN leaving it is
        // forgotten; a running sum would carry the NaN forever.
        for (var i = period - 1; i < src.Length; i++)
        {
            double sum = 0;
            for (var j = i - period + 1; j <= i; j++) sum += src[j];
            output[i] = sum / period;
        }
        return output;
    }

    /// <summary>Exponential moving average, seeded with the simple average of its first period
    /// values.</summary>
    public static double[] Ema(ReadOnlySpan<double> src, int period)
    {
        Guard(period);
        var output = Nan(src.Length);
        // A leading run of NaN is skipped, so the EMA of a line that is still warming up (the
        // MACD signal) seeds period - 1 bars after that line's first value.
        var start = 0;
        while (start < src.Length && double.IsNaN(src[start])) start++;
        var seed = start + period - 1;
        if (seed >= src.Length) return output;
        double sum = 0;
        for (var j = start; j <= seed; j++) sum += src[j];
        output[seed] = sum / period;
        // Alpha is 2 / (period + 1). Example: period 3 gives 0.5, so from 10 a value of 14 moves
        // the average to 12.
        var alpha = 2.0 / (period + 1);
        for (var i = seed + 1; i < src.Length; i++)
            output[i] = output[i - 1] + alpha * (src[i] - output[i - 1]);
        return output;
    }
}

/// <summary>Upper, middle and lower Bollinger band, each sized to the input.</summary>
public readonly record struct BollingerBands(double[] Upper, double[] Middle, double[] Lower);

/// <summary>Bollinger Bands: the simple average with k standard deviations either side.</summary>
public static class Bollinger
{
    public static BollingerBands Compute(ReadOnlySpan<double> close, int period = 20, double k = 2)
    {
        MovingAverages.Guard(period);
        var middle = MovingAverages.Sma(close, period);
        var upper = MovingAverages.Nan(close.Length);
        var lower = MovingAverages.Nan(close.Length);
        for (var i = period - 1; i < close.Length; i++)
        {
            // Population deviation (divide by period, not period - 1). Example: 1, 2, 3 has mean 2
            // and sigma sqrt(2/3), about 0.816.
            double sq = 0;
            for (var j = i - period + 1; j <= i; j++) sq += (close[j] - middle[i]) * (close[j] - middle[i]);
            var sigma = Math.Sqrt(sq / period);
            upper[i] = middle[i] + k * sigma;
            lower[i] = middle[i] - k * sigma;
        }
        return new BollingerBands(upper, middle, lower);
    }
}
