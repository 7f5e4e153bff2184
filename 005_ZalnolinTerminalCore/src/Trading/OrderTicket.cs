using System.Globalization;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.Core.Trading;

/// <summary>
/// What the user is about to send, in the shape the GUI is filling in: market or pending,
/// side, volume in lots, price/SL/TP in <i>points</i>, a comment and an expiry.
///
/// This is <b>client-side only</b>; <see cref="ToRequest"/> turns it into an <see cref="OrderRequest"/>.
///
/// Volume is in <b>steps of 0.0001 lot</b> (<see cref="Volume.PerLot"/>) throughout, so a ticket
/// needs no conversion to become a request. Snap it onto the instrument's lot step with
/// <see cref="Units.Volume.RoundToStep"/> before building the ticket.
/// Every price is a count of <b>points</b>, a scaled integer at the symbol's digits, so this type never rounds.
/// </summary>
/// <param name="Symbol">The instrument the ticket is for. Every price in it is in this symbol's points.</param>
/// <param name="Kind">Market executes now at the current quote; the rest are pending.</param>
/// <param name="Side">The side. Required for a market order; not sent for the pending kinds.</param>
/// <param name="Volume">Lots, ×10,000, e.g. <c>10000</c> is one lot. Sent as it is.</param>
/// <param name="PricePoints">The order's own price, for the pending kinds. Not sent for a market order.</param>
/// <param name="SlPoints">Stop loss, in points; <c>null</c> = none.</param>
/// <param name="TpPoints">Take profit, in points; <c>null</c> = none.</param>
/// <param name="Comment">Free text; <c>null</c> or empty = none.</param>
/// <param name="Expiry">Pending kinds only, not sent for a market order; <c>null</c> = no expiration.</param>
/// <param name="ExpectedPricePoints">Market only. The current ask (buy) or bid (sell) the user saw, in points.</param>
/// <param name="MaxDeviationPoints">Market only. The slippage the caller will accept, in points.</param>
public sealed record OrderTicket(
    SymbolInfo Symbol,
    OrderKind Kind,
    OrderSide? Side,
    long Volume,
    long? PricePoints = null,
    long? SlPoints = null,
    long? TpPoints = null,
    string? Comment = null,
    long? Expiry = null,
    long? ExpectedPricePoints = null,
    long? MaxDeviationPoints = null)
{
    /// <summary>
    /// Build the request, the only way a ticket is used: the side from the kind, the prices as
    /// decimal strings at the symbol's digits, and the volume as its canonical string.
    /// </summary>
    public OrderRequest ToRequest(string clientOrderId)
    {
        // The kind's text for the request comes from TradeRules for every kind, pending or market.
        var kind = TradeRules.Wire(Kind);
        // Only a market order sends a side; a market ticket without one throws here, before
        // anything is built.
        var side = Kind == OrderKind.Market
            ? Side is { } s ? (s == OrderSide.Buy ? "buy" : "sell")
                : throw new ArgumentException("a market order needs a side")
            : null;
        var market = Kind == OrderKind.Market;

        return new OrderRequest(
            Symbol: Symbol.Name,
            Side: side,
            Type: kind,
            Lots: Units.Scaled.Format(Volume, 4),
            Price: market ? null : DecimalPrice(PricePoints),
            Sl: DecimalPrice(SlPoints),
            Tp: DecimalPrice(TpPoints),
            Comment: String.IsNullOrEmpty(Comment) ? null : Comment,
            ExpectedPrice: market ? DecimalPrice(ExpectedPricePoints) : null,
            MaxDeviationPoints: market && MaxDeviationPoints is { } d
                ? d.ToString(CultureInfo.InvariantCulture) : null,
            Expiry: market ? null : Expiry,
            ClientOrderId: clientOrderId);
    }

    /// <summary>One human line for the "are you sure?" dialog. Pure display, no network.</summary>
    public string Describe()
    {
        var lots = Units.Volume.FormatLots(Volume);
        if (Kind == OrderKind.Market)
            return (Side == OrderSide.Buy ? "buy" : "sell") + $" {lots} {Symbol.Name}";

        // A pending ticket with no price still gets a line, with "?" where the price would be.
        return $"{TradeRules.KindText(Kind).ToLowerInvariant()} {lots} {Symbol.Name} "
            + $"at {(PricePoints is { } p ? Symbol.FormatPrice(p) : "?")}";
    }

    /// <summary>
    /// A null price stays null, so absent fields are left out of the request rather than sent as
    /// zero.
    /// </summary>
    private string? DecimalPrice(long? points) => points is { } p ? Units.Price.Format(p, Symbol.Digits) : null;
}
