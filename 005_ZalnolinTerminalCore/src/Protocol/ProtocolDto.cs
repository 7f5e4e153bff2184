/*
 * Immutable protocol records: a login request carrying credentials, a snapshot of one account's
 * balances, margin figures and order counts, and a single open position with its prices and
 * charges.
 */
namespace Zalnolin.Terminal.Core.Protocol;

public sealed record LoginRequest(string Login, string Password);

/// <summary>
/// As a record, two snapshots with identical field values compare equal, and with-expressions
/// produce modified copies.
/// </summary>
public sealed record AccountSnapshotDto(
    string Login,
    string Name,
    string Kind,
    bool IsDemo,
    string Plan,
    string Currency,
    int Leverage,
    string Status,
    decimal Balance,
    decimal Credit,
    decimal Equity,
    decimal Margin,
    decimal FreeMargin,
    decimal Floating,
    decimal? MarginLevel,
    int OpenPositions,
    int PendingOrders,
    bool Stale);

/// <summary>
/// OpenTime is a plain long, and Sl, Tp, Price and Profit may each be null.
/// </summary>
public sealed record PositionDto(
    long Id,
    string Symbol,
    string Side,
    decimal Lots,
    decimal OpenPrice,
    long OpenTime,
    decimal? Sl,
    decimal? Tp,
    decimal? Price,
    decimal? Profit,
    decimal Swap,
    decimal Commission,
    string Comment);
