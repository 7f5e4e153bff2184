using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.History;

/// <summary>A closed position in presentation shape; profit/commission/swap are summed from its deals, never computed otherwise.</summary>
public sealed record ClosedPosition(
    long PositionId, string Symbol, string Side, long? OpenTime, decimal? OpenPrice,
    long CloseTime, decimal Lots, decimal ClosePrice,
    decimal Profit, decimal Commission, decimal Swap);

/// <summary>One history fetch: what came back is authoritative even on truncation; <see cref="Truncated"/> keeps a cap from reading as a clean shorter range.</summary>
public sealed record HistoryData(
    long From, long To,
    IReadOnlyList<DealDto> Deals, IReadOnlyList<LedgerEntryDto> Ledger, bool Truncated);
