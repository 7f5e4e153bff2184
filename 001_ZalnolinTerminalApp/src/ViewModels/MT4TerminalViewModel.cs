using System;
using Avalonia;
using Avalonia.Threading;
namespace Zalnolin.Terminal.App.ViewModels;
/// <summary>
/// Ticket row for Trade History list - IsBalance flag for balance operation rows.
/// Equality intentionally uses all props — then every new element is "new" and the ListBox
/// rebinds instead of updating in place.
/// </summary>
public sealed record DealRow(
    string Time,
    string Ticket,
    string Symbol,
    string Type,
    string Entry,
    string Volume,
    string Price,
    string Commission,
    string Swap,
    string Profit,
    bool ProfitUp,
    bool ProfitDown,
    bool IsBalance = false,
    string Comment = "");

/// <summary>
/// Row for the closed positions list.
/// </summary>
public sealed record ClosedPositionRow(
    string OpenTime,
    string Ticket,
    string Symbol,
    string Type,
    bool IsBuy,
    string Volume,
    string OpenPrice,
    string CloseTime,
    string ClosePrice,
    string Commission,
    string Swap,
    string Profit,
    bool ProfitUp,
    bool ProfitDown);
