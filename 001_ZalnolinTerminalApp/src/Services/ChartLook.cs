using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.Services;

/// <summary>What the chart is showing and how: which chart type, which indicators, and the display toggles.</summary>
public sealed record ChartLook(
    ChartType Type,
    System.Collections.Generic.IReadOnlyList<IndicatorConfig> Indicators, bool Grid = true,
    bool Volumes = true, bool Separators = true, double BarSpacing = 8);
