using System.Globalization;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.History;

public sealed record HistorySummary(
    decimal Profit, decimal Commission, decimal Swap, decimal Deposits, decimal Withdrawals,
    decimal Credit, decimal Adjustments, int DealCount)
{
    // Result is the trading result: closed profit plus commission plus swap. Ledger movements are reported
    // beside it, not folded in.
    public decimal Result => Profit + Commission + Swap;
}

/// <summary>
/// DTO -> presentation. Positions are not in the history payload: a position is the deals sharing one positionId
/// (entry "in" once, any number of "out" closing volumes), with a volume-weighted average close price.
/// </summary>
public static class HistoryMath
{
    // Anything other than a trade, commission or swap is a balance operation.
    public static bool IsBalanceOperation(string type) =>
        type is not ("trade" or "commission" or "swap");

    public static string BalanceTypeText(string type) => type switch
    {
        "deposit" => "Deposit",
        "withdrawal" => "Withdrawal",
        "credit_in" => "Credit in",
        "credit_out" => "Credit out",
        "bonus" => "Bonus",
        "adjustment" => "Adjustment",
        "transfer_in" => "Transfer in",
        "transfer_out" => "Transfer out",
        _ => type.Replace('_', ' '),
    };

    public static IReadOnlyList<ClosedPosition> Positions(IEnumerable<DealDto> deals)
    {
        var closed = new List<ClosedPosition>();
        // Deals without a position id are left out of positions entirely, though Summary still
        // counts them.
        foreach (var g in deals.Where(d => d.PositionId is not null).GroupBy(d => d.PositionId!.Value))
        {
            var outs = g.Where(d => d.Entry == "out").ToList();
            if (outs.Count == 0) continue; // still open.
            var entry = g.FirstOrDefault(d => d.Entry == "in");
            var lots = outs.Sum(d => d.Lots);
            // Close price is volume-weighted across the closing deals: 1 lot at 10 and 3 lots at
            // 14 give (10+42)/4 = 13. With zero total lots the last out deal's price is used so
            // there is no divide by zero.
            var close = lots == 0 ? outs[^1].Price : outs.Sum(d => d.Price * d.Lots) / lots;
            closed.Add(new ClosedPosition(
                g.Key, outs[0].Symbol, entry?.Side ?? (outs[0].Side == "buy" ? "sell" : "buy"),
                entry?.Time, entry?.Price, outs.Max(d => d.Time), lots, close,
                Profit: g.Sum(d => d.Profit), Commission: g.Sum(d => d.Commission), Swap: g.Sum(d => d.Swap)));
        }

        // Newest close first; the position id breaks ties so the order is stable between loads.
        return [.. closed.OrderByDescending(p => p.CloseTime).ThenByDescending(p => p.PositionId)];
    }

    public static HistorySummary Summary(IEnumerable<DealDto> deals, IEnumerable<LedgerEntryDto> ledger)
    {
        decimal p = 0, c = 0, s = 0, dep = 0, wd = 0, cr = 0, adj = 0;
        var n = 0;
        // Every deal counts here, including ones that belong to still-open positions or have no
        // position id.
        foreach (var d in deals) { p += d.Profit; c += d.Commission; s += d.Swap; n++; }
        foreach (var l in ledger)
            switch (l.Type)
            {
                case "deposit" or "transfer_in": dep += l.Amount; break;
                case "withdrawal" or "transfer_out": wd += l.Amount; break;
                // Credit in and credit out share one total, so amounts are added as signed values,
                // not by direction.
                case "credit_out" or "credit_in" or "bonus": cr += l.Amount; break;
                case "adjustment": adj += l.Amount; break;
            }

        return new HistorySummary(p, c, s, dep, wd, cr, adj, n);
    }

    /// <summary>Range for a filter-bar period; UTC days so "today" means the same day the server files a deal under.</summary>
    public static (long From, long To) Period(HistoryPeriod p, long nowMs)
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime;
        var today = now.Date;
        DateTime from = p switch
        {
            HistoryPeriod.Today => today,
            HistoryPeriod.Last3Days => today.AddDays(-2),
            HistoryPeriod.LastWeek => today.AddDays(-6),
            HistoryPeriod.LastMonth => today.AddMonths(-1).AddDays(1),
            HistoryPeriod.Last3Months => today.AddMonths(-3).AddDays(1),
            _ => DateTime.UnixEpoch,
        };
        return (
            new DateTimeOffset(from, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            nowMs);
    }

    /// <summary>CUSTOM range from two yyyy.mm.dd texts, both days counted in full. Error text on failure.</summary>
    public static bool TryCustom(string? fromText, string? toText, out long from, out long to, out string? error)
    {
        from = to = 0;
        error = null;
        // A bare date gets no offset; it is read as a UTC day, not as the device's local time.
        const DateTimeStyles utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        if (!DateTime.TryParseExact(fromText?.Trim(), "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, utc, out var f))
        {
            error = "Enter the first day as yyyy.mm.dd.";
            return false;
        }

        if (!DateTime.TryParseExact(toText?.Trim(), "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, utc, out var t))
        {
            error = "Enter the last day as yyyy.mm.dd.";
            return false;
        }

        // Equal days are allowed and give a single full day.
        if (t < f)
        {
            error = "The last day is before the first day.";
            return false;
        }

        from = new DateTimeOffset(f.Date, TimeSpan.Zero).ToUnixTimeMilliseconds();
        // The end is the last millisecond of the last day: 2024.01.02 becomes midnight of
        // 2024.01.03 minus 1 ms.
        to = new DateTimeOffset(t.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeMilliseconds() - 1;
        return true;
    }
}
