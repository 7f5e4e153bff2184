using Zalnolin.Terminal.Core.Market;

namespace Zalnolin.Terminal.Core.Alerts;

/// <summary>One local, client-side price alert. If the terminal is closed at the
/// moment it crosses, the alert is simply missed. A triggered alert stops being
/// active (so it can't pop again) and shows when it fired, until reset.</summary>
public sealed record PriceAlert(long Id, string Symbol, AlertCondition Condition,
    long PricePoints, bool Enabled = true,
    long? TriggeredAt = null, long? TriggeredPrice = null)
{
    /// <summary>Not yet triggered and switched on.</summary>
    public bool IsActive => Enabled && TriggeredAt is null;

    /// <summary>
    /// Any value outside the four named conditions falls to the default arm and reads as "Ask at or
    /// below".
    /// </summary>
    public static string ConditionText(AlertCondition c) => c switch
    {
        AlertCondition.BidAtOrAbove => "Bid at or above",
        AlertCondition.BidAtOrBelow => "Bid at or below",
        AlertCondition.AskAtOrAbove => "Ask at or above",
        _ => "Ask at or below",
    };

    /// <summary>Whether this alert's condition is met by this quote, judged on the
    /// side the condition names, not the mid.</summary>
    public bool Met(long bid, long ask, out long seen)
    {
        // Bid conditions read the bid and ask conditions the ask, so a wide spread can fire one
        // side and not the other.
        seen = Condition is AlertCondition.BidAtOrAbove or AlertCondition.BidAtOrBelow ? bid : ask;
        // Both comparisons are inclusive: with a level of 1000, a bid of exactly 1000 meets
        // BidAtOrAbove and BidAtOrBelow alike.
        return Condition is AlertCondition.BidAtOrAbove or AlertCondition.AskAtOrAbove
            ? seen >= PricePoints : seen <= PricePoints;
    }
}
