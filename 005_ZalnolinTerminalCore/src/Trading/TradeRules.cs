using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.Core.Trading;

/// <summary>
/// Small rules the ticket enforces before it sends anything.
///
/// A field highlights where you are typing instead of a toast saying your
/// order was refused.
/// </summary>
public static class TradeRules
{
    /// <summary>The volume has to lie within the symbol's range and step.</summary>
    public static TicketError? CheckVolume(SymbolInfo s, long volume)
    {
        // Zero and negatives are caught first so they get "Enter a volume" rather than the
        // minimum-volume message.
        if (volume <= 0) return new(TicketField.Volume, "Enter a volume.");
        if (volume < s.MinVolume)
            return new(TicketField.Volume, $"The smallest volume is {Volume.FormatLots(s.MinVolume)}.");
        if (volume > s.MaxVolume)
            return new(TicketField.Volume, $"The largest volume is {Volume.FormatLots(s.MaxVolume)}.");
        // A step of zero or less turns off the grid check instead of dividing by zero.
        if (s.VolumeStep > 0 && volume % s.VolumeStep != 0)
            return new(TicketField.Volume, $"Use steps of {Volume.FormatLots(s.VolumeStep)}.");
        return null;
    }

    /// <summary>Closing takes the whole position or a clean part of it.</summary>
    public static TicketError? CheckCloseVolume(SymbolInfo s, long volume, long open)
    {
        if (volume <= 0) return new(TicketField.Volume, "Enter a volume.");
        if (volume > open) return new(TicketField.Volume, $"The position is {Volume.FormatLots(open)} lots.");
        // A full close may leave the step grid, so an odd-sized remainder can always be closed
        // out; only a partial close must be a whole number of steps.
        if (volume != open && s.VolumeStep > 0 && volume % s.VolumeStep != 0)
            return new(TicketField.Volume, $"Use steps of {Volume.FormatLots(s.VolumeStep)}.");
        return null;
    }

    /// <summary>
    /// A pending order has to sit a few points off the market, or it fills at
    /// once, which is a market order by another name.
    /// </summary>
    public static TicketError? CheckPendingPrice(SymbolInfo s, OrderKind kind, long price,
        long bid, long ask)
    {
        if (price <= 0) return new(TicketField.Price, "Enter a price.");

        // Buys measure from the ask and sells from the bid, the side each would fill against. With
        // a gap of 10 points and an ask of 1000, a buy limit must be at 990 or lower.
        var gap = s.StopsLevelPoints;
        bool far = kind switch
        {
            OrderKind.BuyLimit => price <= ask - gap,
            OrderKind.BuyStop => price >= ask + gap,
            OrderKind.SellLimit => price >= bid + gap,
            OrderKind.SellStop => price <= bid - gap,
            _ => true,
        };
        if (far) return null;

        // The default arm stands for SellStop; this is only reached for the four pending kinds,
        // because every other kind returned above.
        string limit = kind switch
        {
            OrderKind.BuyLimit => $"at or below {s.FormatPrice(ask - gap)}",
            OrderKind.BuyStop => $"at or above {s.FormatPrice(ask + gap)}",
            OrderKind.SellLimit => $"at or above {s.FormatPrice(bid + gap)}",
            _ => $"at or below {s.FormatPrice(bid - gap)}",
        };
        return new(TicketField.Price, $"{KindText(kind)} price must be {limit}.");
    }

    /// <summary>
    /// A stop on the wrong side is not a tight stop, it is a market order you
    /// did not mean to place, so it is stopped here.
    /// </summary>
    public static IReadOnlyList<TicketError> CheckStops(SymbolInfo s, OrderSide side,
        long reference, long? sl, long? tp)
    {
        var out2 = new List<TicketError>(2);

        // Null means no level and is allowed; only an entered zero or negative is refused.
        if (sl is <= 0) out2.Add(new(TicketField.StopLoss, "Enter a price, or leave it empty."));
        if (tp is <= 0) out2.Add(new(TicketField.TakeProfit, "Enter a price, or leave it empty."));
        // Prices that are not positive are reported alone, with no distance checks against them.
        if (out2.Count > 0) return out2;

        long gap = s.StopsLevelPoints;

        if (side == OrderSide.Buy)
        {
            // On a buy the stop loss sits below the reference and the take profit above it; a sell
            // mirrors this. With a reference of 1000 and a gap of 5, a buy stop loss must be at
            // 995 or lower.
            if (sl is { } slb && slb > reference - gap)
                out2.Add(new(TicketField.StopLoss, $"Stop loss must be at or below {s.FormatPrice(reference - gap)}."));
            if (tp is { } tpb && tpb < reference + gap)
                out2.Add(new(TicketField.TakeProfit, $"Take profit must be at or above {s.FormatPrice(reference + gap)}."));
        }
        else
        {
            if (sl is { } sls && sls < reference + gap)
                out2.Add(new(TicketField.StopLoss, $"Stop loss must be at or above {s.FormatPrice(reference + gap)}."));
            if (tp is { } tps && tps > reference - gap)
                out2.Add(new(TicketField.TakeProfit, $"Take profit must be at or below {s.FormatPrice(reference - gap)}."));
        }

        return out2;
    }

    /// <summary>The side a kind implies; a market order needs the side asked for.</summary>
    public static OrderSide SideOf(OrderKind kind, OrderSide? marketSide = null) => kind switch
    {
        OrderKind.Market => marketSide ?? throw new ArgumentException("a market order needs a side"),
        OrderKind.BuyLimit or OrderKind.BuyStop => OrderSide.Buy,
        _ => OrderSide.Sell,
    };

    /// <summary>
    /// The fallback arm answers for SellStop and for any value outside the enum alike.
    /// </summary>
    public static string KindText(OrderKind kind) => kind switch
    {
        OrderKind.Market => "Market",
        OrderKind.BuyLimit => "Buy limit",
        OrderKind.SellLimit => "Sell limit",
        OrderKind.BuyStop => "Buy stop",
        _ => "Sell stop",
    };

    /// <summary>The name the wire uses for an order type.</summary>
    public static string Wire(OrderKind kind) => kind switch
    {
        OrderKind.Market => "market",
        OrderKind.BuyLimit => "buy_limit",
        OrderKind.SellLimit => "sell_limit",
        OrderKind.BuyStop => "buy_stop",
        OrderKind.SellStop => "sell_stop",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// This is the inverse of Wire; names are matched exactly and are case sensitive, and anything
    /// else throws.
    /// </summary>
    public static OrderKind ParseWire(string type) => type switch
    {
        "buy_limit" => OrderKind.BuyLimit,
        "sell_limit" => OrderKind.SellLimit,
        "buy_stop" => OrderKind.BuyStop,
        "sell_stop" => OrderKind.SellStop,
        "market" => OrderKind.Market,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "unknown order type"),
    };

    /// <summary>
    /// A price the user typed. Blank means no level, which is legal on both
    /// stops; anything the units module cannot read is a refusal rather than
    /// a silent zero.
    /// </summary>
    public static bool TryParsePrice(string? text, int digits, out long? points)
    {
        points = null;
        // Blank text succeeds with a null level, unlike TryParseLots, where a volume is required.
        if (string.IsNullOrWhiteSpace(text)) return true;

        try
        {
            points = Price.Parse(text.Trim(), digits);
            return true;
        }
        catch (Exception ex) when (ex is UnitsRangeException or OverflowException)
        {
            return false;
        }
    }

    public static bool TryParseLots(string? text, out long volume)
    {
        volume = 0;
        // A volume cannot be left empty, so blank text is a failure here.
        if (string.IsNullOrWhiteSpace(text)) return false;

        try
        {
            volume = Volume.ParseLots(text.Trim());
            return true;
        }
        catch (Exception ex) when (ex is UnitsRangeException or OverflowException)
        {
            return false;
        }
    }
}
