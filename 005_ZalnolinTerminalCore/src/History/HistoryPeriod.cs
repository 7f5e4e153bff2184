namespace Zalnolin.Terminal.Core.History;

/// <summary>The ranges a history period tool offers. <see cref="Custom"/> is a range picked
/// by its two ends.</summary>
public enum HistoryPeriod
{
    /// <summary>
    /// Custom takes its range from the two ends picked rather than a fixed span.
    /// </summary>
    Today, Last3Days, LastWeek, LastMonth, Last3Months, AllHistory, Custom,
}
