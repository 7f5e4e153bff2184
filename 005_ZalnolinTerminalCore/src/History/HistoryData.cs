using Zalnolin.Terminal.Core.Protocol;
namespace Zalnolin.Terminal.Core.History;
/// <summary>
/// Response to a history range query: the deals and ledger entries
/// between <c>From</c> and <c>To</c>.
/// </summary>
/// <param name="Truncated">True when the result set was capped.</param>
public sealed record HistoryData(
    long From,
    long To,
    IReadOnlyList<DealDto> Deals,
    IReadOnlyList<LedgerEntryDto> Ledger,
    bool Truncated);
/// <summary>
/// Client-side view of one closed position.
/// </summary>
public sealed record ClosedPosition(
    long PositionId,
    string Symbol,
    string Side,                 // "Buy" | "Sell"
    long? OpenTime,              // null when the opening deal was not in the range
    decimal? OpenPrice,
    long CloseTime,
    decimal Lots,
    decimal ClosePrice,
    decimal Commission,
    decimal Swap,
    decimal Profit);
