namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>Login reply.</summary>
/// <param name="Token">Session token.</param>
/// <param name="Account">Primary account snapshot.</param>
/// <param name="Positions">Open positions.</param>
/// <param name="Orders">Pending orders.</param>
/// <param name="Mode">Server mode.</param>
public sealed record LoginResponse(
    string Token,
    AccountSnapshotDto Account,
    PositionDto[] Positions,
    PendingOrderDto[] Orders,
    string Mode);

/// <summary>Account state snapshot reply.</summary>
/// <param name="Account">Account snapshot.</param>
/// <param name="Positions">Current open positions.</param>
/// <param name="Orders">Current pending orders.</param>
public sealed record AccountStateDto(
    AccountSnapshotDto Account,
    PositionDto[] Positions,
    PendingOrderDto[] Orders);

/// <summary>Symbol spec.</summary>
/// <param name="Name">Symbol name (server side).</param>
/// <param name="Description">Description.</param>
/// <param name="Category">Category.</param>
/// <param name="Digits">Digits.</param>
/// <param name="ContractSize">Contract size.</param>
/// <param name="MinLot">Minimum lot.</param>
/// <param name="MaxLot">Maximum lot.</param>
/// <param name="LotStep">Lot step.</param>
/// <param name="StopsLevelPoints">Stop distance (points).</param>
/// <param name="FreezeLevelPoints">Freeze distance (points).</param>
/// <param name="SpreadPoints">Spread (points).</param>
/// <param name="Tradable">Tradable.</param>
/// <param name="Base">Base currency.</param>
/// <param name="Quote">Quote currency.</param>
public sealed record SymbolDto(
    string Name,
    string Description,
    string Category,
    int Digits,
    decimal ContractSize,
    decimal MinLot,
    decimal MaxLot,
    decimal LotStep,
    long StopsLevelPoints,
    long FreezeLevelPoints,
    long SpreadPoints,
    bool Tradable,
    string Base,
    string Quote);

/// <summary>Quote.</summary>
/// <param name="Symbol">Symbol.</param>
/// <param name="Bid">Bid.</param>
/// <param name="Ask">Ask.</param>
/// <param name="Time">Time (unix ms).</param>
public sealed record QuoteDto(string Symbol, decimal Bid, decimal Ask, long Time);

/// <summary>Candle.</summary>
/// <param name="T">Time (bar start, unix ms).</param>
/// <param name="O">Open.</param>
/// <param name="H">High.</param>
/// <param name="L">Low.</param>
/// <param name="C">Close.</param>
/// <param name="V">Volume.</param>
public sealed record CandleDto(
    long T,
    decimal O,
    decimal H,
    decimal L,
    decimal C,
    decimal V);
