using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>The display row for an open position: every column is a string
/// already formatted, readied once when the snapshot arrives. Flat strings keep
/// the grid from re-running a formatter for each of a dozen columns on every
/// render pass over every row.</summary>
public sealed record PositionRow(
    string Symbol, string Ticket, string Time, string Type, bool IsBuy,
    string Volume, string OpenPrice, string Sl, string Tp, string Price,
    string Commission, string Swap, string Profit,
    bool ProfitUp, bool ProfitDown, PositionDto Dto);
