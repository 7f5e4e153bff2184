/*
 * Sends trade requests through the REST client and turns each answer or failure into an outcome, a
 * journal line and a refreshed account. PlaceAsync handles new orders directly. Modify, close and
 * delete go through RunAsync, which holds a per-key claim in _inFlight so that a second request on
 * the same position, order, symbol or close-all is ignored while the first is pending. Both paths
 * create a new client id per call, count the send before awaiting it, reload the account after
 * success, and route timeouts, lost connections and OutcomeUnknown answers to UnknownAsync, which
 * reloads but never resends.
 */
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;

namespace Zalnolin.Terminal.Core.Trading;

/// <summary>
/// Sends trading orders and modifies, closes or deletes existing ones. No request on this service goes out a
/// second time by itself.
///
/// <para>Every request carries a fresh <c>client_order_id</c>. Requests on the same position or order are
/// not sent while an earlier one is still waiting for its answer.</para>
/// </summary>
public sealed class OrderService
{
    /// <summary>
    /// Prices and lots are formatted with the invariant culture, so the decimal separator is always
    /// '.' whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private TerminalRestClient     _rest;
    private AccountStore           _account;
    private Journal                _journal;
    private System.TimeProvider    _time;
    /// <summary>
    /// Keys look like "position:42", "order:7", "close-symbol:EURUSD" or "close-all"; the byte
    /// value is unused. TryAdd is atomic, so of two concurrent calls with one key exactly one
    /// proceeds. Ordinal comparison keeps keys that differ only in case distinct.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _inFlight =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Counts requests that reached the send step, including ones that later failed or timed out.
    /// It is incremented with Interlocked and read with Volatile.
    /// </summary>
    private int _sent;

    public OrderService(TerminalRestClient rest, AccountStore account, Journal journal, System.TimeProvider time)
    {
        _rest = rest;
        _account = account;
        _journal = journal;
        _time = time;
    }

    /// <summary>Requests that actually went out.</summary>
    public int Sent => System.Threading.Volatile.Read(ref _sent);

    /// <summary>A fresh id for one request. 32 hex characters.</summary>
    public static string NewClientOrderId() => System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// When set, new orders are not sent and this text is given as the reason.
    /// </summary>
    public string? Blocked { get; set; }

    public async System.Threading.Tasks.Task<OrderOutcome> PlaceAsync(OrderTicket ticket,
                                                                       System.Threading.CancellationToken ct = default)
    {
        // The id is made before the Blocked check, so even an unsent rejection carries an id in
        // its outcome.
        string id = NewClientOrderId();
        // Blocked is read once into a local, so the check and the reported reason use the same
        // text even if another thread changes the property.
        string? blocked = Blocked;
        if (blocked is not null)
        {
            _journal.Add(Now(), JournalLevel.Warning, "trade", $"{ticket.Describe()}: not sent, {blocked}");
            return new OrderOutcome(OrderOutcomeKind.Rejected, id, null, null, blocked);
        }

        OrderRequest request = ticket.ToRequest(id);
        string what = ticket.Describe();
        // Counted before the await, so a request that then throws still counts; it may have
        // reached the server.
        System.Threading.Interlocked.Increment(ref _sent);
        try
        {
            OrderResultDto result = await _rest.PlaceOrderAsync(request, ct).ConfigureAwait(false);
            // Apply the server's account view from the answer right away.
            if (result.Account is not null)
            {
                _account.ReplaceAccountOnly(result.Account, Now());
            }

            PositionDto? position = result.Position;
            if (position is not null)
            {
                // A position in the answer means the order filled at once. The price is shown to
                // the symbol's digits, e.g. 1.1 with 5 digits prints "1.10000".
                _journal.Add(Now(), JournalLevel.Info, "trade",
                    $"{what}: filled at {Fmt(position.OpenPrice, ticket.Symbol.Digits)}, position #{position.Id}");
            }
            else
            {
                PendingOrderDto? pending = result.Order;
                if (pending is not null)
                {
                    _journal.Add(Now(), JournalLevel.Info, "trade", $"{what}: placed, order #{pending.Id}");
                }
            }

            await ReloadAsync(ct).ConfigureAwait(false);
            // Filled when a position came back, otherwise Placed, even if the answer held neither
            // a position nor an order.
            return new OrderOutcome(position is not null ? OrderOutcomeKind.Filled : OrderOutcomeKind.Placed,
                id, result, null, null);
        }
        catch (ApiException e) when (e.Code == ApiErrorCode.OutcomeUnknown)
        {
            // This filtered catch must stay above the general ApiException catch; otherwise an
            // unconfirmed order would be reported as a plain rejection.
            return await UnknownAsync(id, what, "the server could not confirm the order", ct).ConfigureAwait(false);
        }
        catch (ApiException e)
        {
            // The journal shows "(code)" or "(code: server text)", the latter only when the server
            // message is non-empty.
            _journal.Add(Now(), JournalLevel.Warning, "trade",
                $"{what}: rejected ({e.CodeText}{(e.ServerMessage is { Length: > 0 } m ? ": " + m : "")})");
            // The user gets Explain's wording while the outcome keeps the raw exception for
            // callers.
            return new OrderOutcome(OrderOutcomeKind.Rejected, id, null, e, Explain(e));
        }
        catch (TransportException e)
        {
            // No answer at all. Whether the request was handled is unknown.
            return await UnknownAsync(id, what,
                e.IsTimeout ? "no answer from the server in time" : "connection lost while sending",
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses the same "position:" key as ClosePositionAsync, so a modify and a close on one position
    /// cannot be in flight together. A null SL or TP is sent as null and shown as "none".
    /// </summary>
    public System.Threading.Tasks.Task<TradeOutcome> ModifyPositionAsync(SymbolInfo s, long positionId,
        long? sl, long? tp, System.Threading.CancellationToken ct = default)
        => RunAsync($"position:{positionId}",
            $"modify #{positionId} {s.Name} (SL {Lvl(sl, s)}, TP {Lvl(tp, s)})",
            (cid, c) => _rest.ModifyPositionAsync(positionId,
                new ModifyPositionRequest(Px(sl, s), Px(tp, s), cid), c),
            r => $"modified: SL {Lvl(r.Sl, s)}, TP {Lvl(r.Tp, s)}", ct);

    /// <summary>
    /// The volume appears in the description only when one is given; a null volume sends a null
    /// volume field.
    /// </summary>
    public System.Threading.Tasks.Task<TradeOutcome> ClosePositionAsync(SymbolInfo s, long positionId,
        long? volume, System.Threading.CancellationToken ct = default)
        => RunAsync($"position:{positionId}",
            $"close {(volume is { } v ? Units.Volume.FormatLots(v) + " of " : "")}#{positionId} {s.Name}",
            (cid, c) => _rest.ClosePositionAsync(positionId,
                new ClosePositionRequest(volume is { } lots ? Units.Scaled.Format(lots, 4) : null, cid), c),
            r =>
            {
                // The close answer's account is applied before the message is built. Lots use
                // "0.00##", so 1.5 prints "1.50" and 0.125 prints "0.125".
                _account.ReplaceAccountOnly(r.Account, Now());
                return $"closed {r.Deal.Lots.ToString("0.00##", Inv)} at {Fmt(r.Deal.Price, s.Digits)}, " +
                       $"profit {r.Deal.Profit.ToString("0.00", Inv)} {r.Account.Currency}";
            }, ct);

    /// <summary>
    /// The generated id is kept in the outcome but is not passed to CloseAllAsync.
    /// </summary>
    public System.Threading.Tasks.Task<TradeOutcome> CloseAllAsync(System.Threading.CancellationToken ct = default)
        => RunAsync("close-all", "close all positions",
            (cid, c) => _rest.CloseAllAsync(c),
            r =>
            {
                _account.ReplaceAccountOnly(r.Account, Now());
                // Only exactly 1 takes the singular; 0 prints "0 positions closed".
                return r.Closed == 1 ? "1 position closed" : $"{r.Closed} positions closed";
            }, ct);

    /// <summary>
    /// Closes every open position on one symbol, in one server operation. Needs the server's close-symbol
    /// endpoint; on a server without it this reports it plainly.
    /// </summary>
    public async System.Threading.Tasks.Task<TradeOutcome> CloseSymbolAsync(SymbolInfo s,
                                                                             System.Threading.CancellationToken ct = default)
    {
        // The key is per symbol and differs from "close-all", so a symbol close and a close-all
        // can run at the same time.
        var outcome = await RunAsync(
            $"close-symbol:{s.Name}",
            $"close all {s.Name} positions",
            (cid, c) => _rest.CloseSymbolAsync(new CloseSymbolRequest(s.Name, cid), c),
            r =>
            {
                _account.ReplaceAccountOnly(r.Account, Now());
                return r.Closed == 1 ? $"1 {s.Name} position closed" : $"{r.Closed} {s.Name} positions closed";
            }, ct).ConfigureAwait(false);
        // A server without per-symbol close. Say that, not "could not".
        ApiException? e = outcome.Error;
        // Only a 404 whose code is NotFound or Other is read as a missing endpoint; a 404 with any
        // other code keeps Explain's text.
        if (e is { Status: 404 } && e.Code is ApiErrorCode.NotFound or ApiErrorCode.Other)
        {
            // The with-expression keeps kind, id, error and result and replaces only the message.
            return outcome with
            {
                Message = "This server cannot close a symbol in one step yet. Nothing was closed.",
            };
        }
        return outcome;
    }

    /// <summary>
    /// The price is always sent; SL and TP go through Px, and expiry is passed as given.
    /// </summary>
    public System.Threading.Tasks.Task<TradeOutcome> ModifyOrderAsync(SymbolInfo s, long orderId,
        long price, long? sl, long? tp, long? expiry, System.Threading.CancellationToken ct = default)
        => RunAsync($"order:{orderId}",
            $"modify order #{orderId} {s.Name} at {s.FormatPrice(price)}",
            (cid, c) => _rest.ModifyOrderAsync(
                orderId, new ModifyOrderRequest(s.FormatPrice(price), Px(sl, s), Px(tp, s), expiry, cid), c),
            r => $"modified: price {Fmt(r.Price, s.Digits)}, SL {Lvl(r.Sl, s)}, TP {Lvl(r.Tp, s)}", ct);

    /// <summary>
    /// The client id is not sent for a delete, and the result is ignored; the message is always
    /// "deleted".
    /// </summary>
    public System.Threading.Tasks.Task<TradeOutcome> CancelOrderAsync(SymbolInfo s, long orderId,
        System.Threading.CancellationToken ct = default)
        => RunAsync($"order:{orderId}", $"delete order #{orderId} {s.Name}",
            (cid, c) => _rest.CancelOrderAsync(orderId, c), _ => "deleted", ct);

    /// <summary>
    /// send receives the client id and the token; done turns the result into the message text and
    /// may also apply the account from the answer.
    /// </summary>
    private async System.Threading.Tasks.Task<TradeOutcome> RunAsync<T>(string key, string what,
        System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> send,
        System.Func<T, string> done, System.Threading.CancellationToken ct)
    {
        string id = NewClientOrderId();
        // A failed TryAdd returns Ignored before the try block, so nothing is counted or sent and
        // the finally does not remove the other call's claim.
        if (!_inFlight.TryAdd(key, 0))
        {
            return new TradeOutcome(TradeOutcomeKind.Ignored, id,
                "Still waiting for the answer to the last request on this ticket.");
        }
        try
        {
            System.Threading.Interlocked.Increment(ref _sent);
            T result = await send(id, ct).ConfigureAwait(false);
            // done runs before the journal line and before the reload, so a close's account is
            // applied first and then replaced by the reloaded one.
            string message = done(result);
            _journal.Add(Now(), JournalLevel.Info, "trade", $"{what}: {message}");
            await ReloadAsync(ct).ConfigureAwait(false);
            // Capitalize turns "modified: ..." into "Modified: ..." for the user; the journal
            // keeps the lowercase form.
            return new TradeOutcome(TradeOutcomeKind.Done, id, Capitalize(message), null, result);
        }
        catch (ApiException e) when (e.Code == ApiErrorCode.OutcomeUnknown)
        {
            OrderOutcome u = await UnknownAsync(id, what, "the server could not confirm it", ct).ConfigureAwait(false);
            // The unknown outcome takes UnknownAsync's message and carries no error or result.
            return new TradeOutcome(TradeOutcomeKind.Unknown, id, u.Message, null, null);
        }
        catch (ApiException e)
        {
            _journal.Add(Now(), JournalLevel.Warning, "trade",
                $"{what}: rejected ({e.CodeText}{(e.ServerMessage is { Length: > 0 } m ? ": " + m : "")})");
            return new TradeOutcome(TradeOutcomeKind.Rejected, id, Explain(e), e, null);
        }
        catch (TransportException e)
        {
            OrderOutcome u = await UnknownAsync(id, what,
                e.IsTimeout ? "no answer from the server in time" : "connection lost while sending",
                ct).ConfigureAwait(false);
            return new TradeOutcome(TradeOutcomeKind.Unknown, id, u.Message, null, null);
        }
        finally
        {
            // Runs on every exit from the try block, including cancellation and exceptions not
            // caught here, so the key is always released.
            _inFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// The request may or may not have gone through and the terminal cannot tell which. It reloads the account
    /// so that whatever now appears there is shown, and asks the user to check before sending again.
    ///
    /// <para>This must never resend.</para>
    /// </summary>
    private async System.Threading.Tasks.Task<OrderOutcome> UnknownAsync(string id, string what, string why,
                                                                          System.Threading.CancellationToken ct)
    {
        _journal.Add(Now(), JournalLevel.Warning, "trade",
            $"{what}: outcome unknown ({why}); checking positions, not resending");
        // The reload lets whatever the server did appear in the terminal before the user decides.
        await ReloadAsync(ct).ConfigureAwait(false);
        return new OrderOutcome(OrderOutcomeKind.Unknown, id, null, null,
            $"{Capitalize(why)}. It was sent once and not sent again. Check your positions and orders " +
            "before you send it again.");
    }

    /// <summary>
    /// Fetches the full account and replaces the store. Only API and transport failures are caught
    /// and journaled, so a reload failure never changes the trade's outcome; cancellation and other
    /// exceptions still propagate.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            _account.Replace(await _rest.GetAccountAsync(ct).ConfigureAwait(false), Now());
        }
        catch (System.Exception e) when (e is ApiException or TransportException)
        {
            _journal.Add(Now(), JournalLevel.Warning, "trade", "could not reload positions: " + e.Message);
        }
    }

    /// <summary>
    /// Several codes share one sentence. The volume, stops, price, frozen and default cases append
    /// the server's detail through Detail.
    /// </summary>
    public static string Explain(ApiException e) => e.Code switch
    {
        ApiErrorCode.NoMoney or ApiErrorCode.InsufficientFreeMargin
            => "Not enough free margin.",
        ApiErrorCode.MarketClosed => "The market is closed for this symbol.",
        ApiErrorCode.Requote => "The price changed. Check the new price and send again if you still want to.",
        ApiErrorCode.ExpectedPriceRequired
            => "This symbol trades at the price you ask for. Open the order window and try again.",
        ApiErrorCode.NoQuote => "No price for this symbol right now.",
        ApiErrorCode.BadVolume => "Volume not accepted" + Detail(e),
        ApiErrorCode.BadStops => "Stop loss or take profit not accepted" + Detail(e),
        ApiErrorCode.BadPrice => "Price not accepted" + Detail(e),
        ApiErrorCode.Frozen => "Too close to the market to change now" + Detail(e),
        ApiErrorCode.TradeDisabled or ApiErrorCode.SymbolDisabled
            => "Trading is disabled for this symbol or account.",
        ApiErrorCode.KillSwitch or ApiErrorCode.EngineHalted or ApiErrorCode.PersistenceFailed
            => "Trading is paused by the server. Nothing was done.",
        ApiErrorCode.TooManyPositions => "Too many open positions on this account.",
        ApiErrorCode.TooManyOrders => "Too many pending orders on this account.",
        ApiErrorCode.PositionNotFound => "This position is already closed.",
        ApiErrorCode.OrderNotFound => "This order no longer exists.",
        ApiErrorCode.RateLimited => "Too many requests. Wait a moment.",
        ApiErrorCode.Unauthorized => "Your session ended. Sign in again.",
        _ => "Refused by the server" + Detail(e),
    };

    /// <summary>
    /// Gives ": text." or just ".", e.g. "Volume not accepted." when the server sent no message.
    /// </summary>
    private static string Detail(ApiException e) =>
        e.ServerMessage is { Length: > 0 } m ? ": " + m + "." : ".";

    /// <summary>
    /// Keeps null as null for request fields; a value is formatted with the symbol's price format.
    /// </summary>
    private static string? Px(long? v, SymbolInfo s) => v is { } x ? s.FormatPrice(x) : null;

    private static string Lvl(long? v, SymbolInfo s) => v is null ? "none" : s.FormatPrice(v.Value);

    /// <summary>
    /// The decimal overload, used on server answers, also shows 0 as "none".
    /// </summary>
    private static string Lvl(decimal? v, SymbolInfo s) => v is null or 0m ? "none" : Fmt(v.Value, s.Digits);

    /// <summary>
    /// Rounds to the given digits, e.g. 1.23456 with 3 digits prints "1.235".
    /// </summary>
    private static string Fmt(decimal v, int digits) => v.ToString("F" + digits, Inv);

    /// <summary>
    /// Returns an empty string unchanged instead of indexing past its end.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Journal and account timestamps are Unix milliseconds from the injected TimeProvider, so a
    /// fake provider controls them.
    /// </summary>
    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();
}
