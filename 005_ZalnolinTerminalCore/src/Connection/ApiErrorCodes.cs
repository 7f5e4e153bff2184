/*
 * Maps the error code strings a server sends to ApiErrorCode values through one fixed lookup
 * table. Parse is the only entry point: a null code or any string not in the table yields
 * ApiErrorCode.Other. Some codes share one value: bad_request, bad_value and bad_id all become
 * BadRequest, and blocked_kill_switch and blocked_stop_everything both become KillSwitch.
 */
namespace Zalnolin.Terminal.Core.Connection;

public static class ApiErrorCodes
{
    /// <summary>Unknown codes return ApiErrorCode.Other; callers treat them as generic rejection text.</summary>
    public static ApiErrorCode Parse(string? code) => code is not null && Map.TryGetValue(code, out var c) ? c : ApiErrorCode.Other;

    /// <summary>
    /// Keys are compared ordinally, so case must match exactly: "Rate_Limited" finds no entry and
    /// Parse returns Other for it. Adding a new server code means adding a row here, or it falls
    /// through to Other.
    /// </summary>
    private static readonly Dictionary<string, ApiErrorCode> Map = new(StringComparer.Ordinal)
    {
        ["unauthorized"] = ApiErrorCode.Unauthorized,
        ["bad_credentials"] = ApiErrorCode.BadCredentials,
        ["rate_limited"] = ApiErrorCode.RateLimited,
        ["bad_request"] = ApiErrorCode.BadRequest,
        ["bad_value"] = ApiErrorCode.BadRequest,
        ["bad_id"] = ApiErrorCode.BadRequest,
        ["unknown_symbol"] = ApiErrorCode.UnknownSymbol,
        ["bad_timeframe"] = ApiErrorCode.BadTimeframe,
        ["bad_volume"] = ApiErrorCode.BadVolume,
        ["bad_price"] = ApiErrorCode.BadPrice,
        ["bad_stops"] = ApiErrorCode.BadStops,
        ["bad_side"] = ApiErrorCode.BadSide,
        ["no_quote"] = ApiErrorCode.NoQuote,
        ["market_closed"] = ApiErrorCode.MarketClosed,
        ["requote"] = ApiErrorCode.Requote,
        ["expected_price_required"] = ApiErrorCode.ExpectedPriceRequired,
        ["no_money"] = ApiErrorCode.NoMoney,
        ["insufficient_free_margin"] = ApiErrorCode.InsufficientFreeMargin,
        ["trade_disabled"] = ApiErrorCode.TradeDisabled,
        ["symbol_disabled"] = ApiErrorCode.SymbolDisabled,
        ["position_not_found"] = ApiErrorCode.PositionNotFound,
        ["order_not_found"] = ApiErrorCode.OrderNotFound,
        ["frozen"] = ApiErrorCode.Frozen,
        ["too_many_positions"] = ApiErrorCode.TooManyPositions,
        ["too_many_orders"] = ApiErrorCode.TooManyOrders,
        ["blocked_kill_switch"] = ApiErrorCode.KillSwitch,
        ["blocked_stop_everything"] = ApiErrorCode.KillSwitch,
        ["engine_halted"] = ApiErrorCode.EngineHalted,
        ["outcome_unknown"] = ApiErrorCode.OutcomeUnknown,
        ["persistence_failed"] = ApiErrorCode.PersistenceFailed,
        ["internal"] = ApiErrorCode.Internal,
        ["not_found"] = ApiErrorCode.NotFound,
    };
}
