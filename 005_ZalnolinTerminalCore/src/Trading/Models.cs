namespace Zalnolin.Terminal.Core.Trading;

public enum OrderSide { Buy, Sell }

/// <summary>What the ticket is sending. Market executes now and has no resting price; the
/// other four are pending orders.</summary>
public enum OrderKind { Market, BuyLimit, SellLimit, BuyStop, SellStop }

/// <summary>Fields of an order ticket.</summary>
public enum TicketField { Volume, Price, StopLoss, TakeProfit, Expiry, Deviation }

/// <summary>What the server decided about a trade answer. Done and Rejected are
/// definitive; Unknown produced no confirmation and must be reconciled, never retried;
/// Ignored is an answer whose correlation id is not pending.</summary>
public enum TradeOutcomeKind { Done, Rejected, Unknown, Ignored }

/// <summary>
/// Filled and Placed are both successes: Filled for Market, Placed for the four pending kinds.
/// </summary>
public enum OrderOutcomeKind
{
    Filled,

    /// <summary>Accepted and left open, for a pending order.</summary>
    Placed,

    /// <summary>
    /// Rejected is definitive; only Unknown needs reconciling before anything is sent again.
    /// </summary>
    Rejected,

    /// <summary>No confirmation arrived. The order may exist. Never retry; reconcile
    /// against the open positions and orders.</summary>
    Unknown,
}
