/*
 * Lists the error codes an API answer can carry, most noted with the HTTP status that comes with
 * them, and the states of the shared WebSocket connection.
 */
namespace Zalnolin.Terminal.Core.Connection;

public enum ApiErrorCode
{
    /// <summary>
    /// Other is zero, so a default or unset code reads as Other; later members are numbered in
    /// order, so inserting one shifts every later value.
    /// </summary>
    Other = 0,
    Unauthorized,      // 401
    BadCredentials,    // 401
    RateLimited,       // 429
    BadRequest,        // 400
    UnknownSymbol,     // 400
    BadTimeframe,      // 400
    BadVolume,         // 400
    BadPrice,          // 400
    BadStops,          // 400
    BadSide,           // 400
    NoQuote,           // 409
    MarketClosed,      // 409
    Requote,           // 409
    ExpectedPriceRequired, // 409
    NoMoney,           // 409
    InsufficientFreeMargin, // 409
    TradeDisabled,     // 409
    SymbolDisabled,    // 409
    PositionNotFound,  // 409
    OrderNotFound,     // 409
    Frozen,               // 409
    TooManyPositions,     // 409
    TooManyOrders,        // 409
    KillSwitch,           // 409
    EngineHalted,
    OutcomeUnknown,
    PersistenceFailed,
    Internal,             // 500
    NotFound,             // 404
}

/// <summary>Lifecycle of the app's shared WebSocket connection.</summary>
public enum ConnectionStatus
{
    Offline,
    Connecting,
    Online,
    Reconnecting,
    SignedOut,
}
