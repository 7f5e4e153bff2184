/*
 * Builds per-bar volume indicator series from parallel price and volume spans. Obv keeps a running
 * signed-volume total, while Mfi splits typical-price moves into positive and negative money flow
 * and compares their sums over a trailing n-bar window.
 */
using System;

namespace Zalnolin.Terminal.Indicators;

/// <summary>Volume-weighted indicators.</summary>
public static class VolumeIndicators
{
    /// <summary>Cumulative On-Balance Volume.</summary>
    public static double[] Obv(ReadOnlySpan<double> close, ReadOnlySpan<double> volume)
    {
        var obv = new double[close.Length];
        for (var i = 1; i < close.Length; i++)
            obv[i] = obv[i - 1] + (close[i] > close[i - 1] ? volume[i] : close[i] < close[i - 1] ? -volume[i] : 0);
        return obv;
    }

    /// <summary>Money Flow Index (volume-weighted RSI), 0..100.</summary>
    public static double[] Mfi(ReadOnlySpan<double> high, ReadOnlySpan<double> low, ReadOnlySpan<double> close,
        ReadOnlySpan<double> volume, int n = 14)
    {
        MovingAverages.Guard(n);
        var len = close.Length;
        var output = MovingAverages.Nan(len);
        var posFlow = new double[len];
        var negFlow = new double[len];
        var prevTp = len > 0 ? (high[0] + low[0] + close[0]) / 3 : 0;
        for (var i = 1; i < len; i++)
        {
            var typical = (high[i] + low[i] + close[i]) / 3;
            if (typical > prevTp) posFlow[i] = typical * volume[i];
            else if (typical < prevTp) negFlow[i] = typical * volume[i];
            prevTp = typical;
        }

        // The window for bar i covers bars i-n+1..i, so n=14 starts at i=14 and sums bars 1..14,
        // skipping bar 0, which has no flow.
        for (var i = n; i < len; i++)
        {
            double pos = 0, neg = 0;
            for (var j = i - n + 1; j <= i; j++) { pos += posFlow[j]; neg += negFlow[j]; }
            // With no negative flow the result is 100, or 50 if there is no flow at all; pos 300
            // and neg 100 give 100-100/4=75.
            output[i] = neg == 0 ? pos == 0 ? 50 : 100 : 100 - 100 / (1 + pos / neg);
        }
        return output;
    }
}
