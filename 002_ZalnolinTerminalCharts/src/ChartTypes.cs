namespace Zalnolin.Terminal.Charts;

// The library's own render model.

public enum ChartType { Candles, Bars, Line }

/// <summary>
/// Member order defines the numeric values; inserting or reordering changes any stored or
/// serialized numbers.
/// </summary>
public enum IndicatorKind
{
    Sma, Ema,
    Bollinger,
    Rsi, Macd, Stochastic, Atr, Adx, Cci,
    Ichimoku, ParabolicSar,
    Volumes, Obv, Mfi
}

// Indicator selector groups.
public enum IndicatorGroup { Trend, Oscillators, Volumes }

/// <summary>
/// Appending keeps existing numeric values stable; reordering shifts them.
/// </summary>
public enum LineStyle { Solid, Dashed, Dots }

// Which parameter field an indicator's parameter maps to.
public enum ParamField { P1, P2, P3, K, K2 }

// A drawn object - trend line, horizontal level, channel, fib...
public enum ObjectKind { TrendLine, HorizontalLine, VerticalLine, Channel, Fibonacci, Rectangle, ArrowUp, ArrowDown, Text }

// A pending/working order or open position overlaid on the chart.
public enum TradeLineKind { Entry, StopLoss, TakeProfit, Pending }
