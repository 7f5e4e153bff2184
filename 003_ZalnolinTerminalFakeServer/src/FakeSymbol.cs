/*
 * Holds one instrument's contract terms plus the digits, spread, start price and annual volatility
 * that the price walk and candle generator read.
 */
namespace Zalnolin.Terminal.FakeServer;

// One designed instrument.
public sealed record FakeSymbol(
    string Name,
    string Description,
    string Category,
    string Base,
    string Quote,
    int Digits,
    decimal ContractSize,
    decimal MinLot,
    decimal MaxLot,
    decimal LotStep,
    long SpreadPoints,
    long StopsLevelPoints,
    int MaxLeverage,
    decimal StartPrice,
    double VolAnnual)
{
    /// <summary>
    /// Case-sensitive match: only "crypto" keeps Saturday and Sunday candles below weekly
    /// timeframe.
    /// </summary>
    public bool TradesWeekends => Category == "crypto";
}
