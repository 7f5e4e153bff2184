using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Zalnolin.Terminal.Charts;

/// <summary>
/// Time and Price are data coordinates, so a handle survives any viewport change.
/// </summary>
public readonly record struct ChartPoint(long Time, double Price); // handle in absolute data space: unix seconds × price

/// <summary>One drawn object. Anchors are a time+price — pixels are only drawn state, so panning/zooming/price changes can NEVER rebase them (#1074 acceptance).</summary>
public sealed record ChartObject(long Id, ObjectKind Kind, ChartPoint A, ChartPoint B, ChartPoint C, int ColorIndex, string Text = "")
{
    /// <summary>
    /// The list holds ratios of the A→B span, including the 1.618 extension beyond B.
    /// </summary>
    public static IReadOnlyList<double> FibLevels { get; } = [0, 0.236, 0.382, 0.5, 0.618, 0.786, 1, 1.618]; // fibonacciRatios

    /// <summary>Overlay text for a level ratio — invariant digits regardless of the machine's decimal separator (#1080 pattern). ChartPanel and both renderers use THIS, so the canvas and the PNG export always read "0.382".</summary>
    public static string FibLabel(double r) => (r * 100).ToString(r * 100 % 1 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Any kind not listed, Text included, falls to the default label.
    /// </summary>
    public static string DisplayName(ObjectKind k) => k switch
    {
        ObjectKind.TrendLine => "Trend line",
        ObjectKind.HorizontalLine => "Horizontal line",
        ObjectKind.VerticalLine => "Vertical line",
        ObjectKind.Channel => "Parallel channel",
        ObjectKind.Fibonacci => "Fibonacci retracement",
        ObjectKind.Rectangle => "Rectangle",
        ObjectKind.ArrowUp => "Arrow up",
        ObjectKind.ArrowDown => "Arrow down",
        _ => "Text label",
    };

    public static bool IsOnePoint(ObjectKind k) => k is ObjectKind.HorizontalLine or ObjectKind.VerticalLine or ObjectKind.Text or ObjectKind.ArrowUp or ObjectKind.ArrowDown;
    /// <summary>
    /// One-point kinds use only A, the channel uses A, B and C, and the rest use A and B. Unused
    /// points still exist but are ignored.
    /// </summary>
    public int Handles => IsOnePoint(Kind) ? 1 : Kind == ObjectKind.Channel ? 3 : 2;
    /// <summary>
    /// Any index other than 0 or 1 maps to C, so callers must keep i below Handles.
    /// </summary>
    public ChartPoint Handle(int i) => i == 0 ? A : i == 1 ? B : C;
    /// <summary>
    /// A new record is returned and the original is unchanged; as in Handle, any index above 1
    /// writes C.
    /// </summary>
    public ChartObject WithHandle(int i, ChartPoint p) => i == 0 ? this with { A = p } : i == 1 ? this with { B = p } : this with { C = p };
}

public readonly record struct ObjectHit(long Id, int Handle); // handle -1 = body (move), 0/1/2 = anchor
