using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// What the chart is showing and how: the symbol, the timeframe, and the
/// display settings. Plain data.
/// </summary>
public sealed record ChartState(string? Symbol, Timeframe Timeframe, ChartLook Look);
