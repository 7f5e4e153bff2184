using System.Buffers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>Tunables of the stream client. Defaults match the server's limits.</summary>
public sealed record StreamClientOptions
{
    /// <summary>How often the client pings while the stream is quiet.</summary>
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>No <c>pong</c> within this window = the connection is dead.</summary>
    public TimeSpan PongTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// The terminal's live connection to the broker stream: it keeps a connection alive, applies
/// <c>quotes</c> to the table, authoritative <c>state</c> to the account snapshot and trading
/// events to the journal, and reports <see cref="Status"/> plus a rough <see cref="PingMs"/>
/// for the status bar.
/// </summary>
/// <remarks>
/// It runs one background loop, which owns the connection: connect, read until it closes, wait
/// out the backoff, connect again, until <see cref="StopAsync"/> is called. All methods are
/// safe to call from any thread; <see cref="Start"/> and <see cref="StopAsync"/> are meant for
/// the terminal's own owner.
/// <para/>
/// The loop never touches a view model: values go to the stores (which notify on their own),
/// and <see cref="Status"/> through a plain callback, so the screens keep responding while the
/// client is down.
/// </remarks>
public sealed class StreamClient : IAsyncDisposable
{
    private readonly IStreamConnector _connector;
    private readonly SymbolCatalog _catalog;
    private readonly QuoteTable _quotes;
    private readonly AccountStore _account;
    private readonly Journal _journal;
    private readonly TimeProvider _time;
    private readonly Backoff _backoff;
    private readonly StreamClientOptions _options;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private ISessionRenewer? _renewer;
    private volatile IStreamConnection? _conn;
    private string[]? _subs;

    /// <summary>
    /// Written by Dispatch on the read loop and compared by the heartbeat against the ping's send
    /// time; a pong older than the last ping counts as missing.
    /// </summary>
    private long _lastPongTs;
    /// <summary>
    /// Holds a ConnectionStatus as int so Interlocked can swap it and Volatile can read it from any
    /// thread.
    /// </summary>
    private int _status;
    private long _frames, _connects;
    private string _token = "";

    public StreamClient(
        IStreamConnector connector,
        SymbolCatalog catalog,
        QuoteTable quotes,
        AccountStore account,
        Journal journal,
        TimeProvider time,
        Backoff backoff,
        StreamClientOptions? options = null)
    {
        _connector = connector;
        _catalog = catalog;
        _quotes = quotes;
        _account = account;
        _journal = journal;
        _time = time;
        _backoff = backoff;
        _options = options ?? new StreamClientOptions();
    }

    /// <summary>Current connection status (thread-safe read).</summary>
    public ConnectionStatus Status => (ConnectionStatus)Volatile.Read(ref _status);

    /// <summary>
    /// Fires when the status changes — from the client's own thread, so subscribers must
    /// marshal to theirs.
    /// </summary>
    public event Action<ConnectionStatus>? StatusChanged;

    /// <summary>
    /// Fires for every received trading event (fill, SL/TP hit, rejection, margin call...), for
    /// a toast or anything else; kept free of notification so the screens keep responding.
    /// Same threading as <see cref="StatusChanged"/>: raised on the client's own thread,
    /// subscribers must marshal to theirs. No event is replayed on connect — opening a trade
    /// means reading local state first, then listening here.
    /// </summary>
    public event Action<EventFrame>? TradeEvent;

    /// <summary>Last measured round-trip time in ms; <c>null</c> before the first pong.</summary>
    public int? PingMs { get; private set; }

    /// <summary>Estimated <c>serverTime − localClock</c> in ms (NTP-style, from the pongs).</summary>
    public long ServerOffsetMs { get; private set; }

    public string? ServerMode { get; private set; }

    public long FramesReceived => Interlocked.Read(ref _frames);
    public long Connects => Interlocked.Read(ref _connects);

    /// <summary>Current server time, corrected by the estimated offset.</summary>
    public long ServerNowMs => _time.GetUtcNow().ToUnixTimeMilliseconds() + ServerOffsetMs;

    /// <summary>Starts the client loop.</summary>
    /// <param name="renewer">
    /// How to mint a new stream token when the server refuses the current one (the embedded
    /// server restarted and lost its session): the connect fails with <see cref="StreamAuthException"/>,
    /// the renewer is asked once, and only a failed retry ends the loop signed out. Without it
    /// such a refusal is terminal.
    /// </param>
    public void Start(string token, ISessionRenewer? renewer = null)
    {
        // The check-and-set is not atomic, so two concurrent Start calls could both pass it;
        // callers must start once from one place.
        if (_loop is not null) throw new InvalidOperationException("already started");
        _token = token;
        _renewer = renewer;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Replaces the symbol subscription (take effect immediately if connected).</summary>
    public async Task SetSubscriptionAsync(IEnumerable<string>? symbols, CancellationToken ct = default)
    {
        // A null list means "everything" and is sent as sub_all; more than 100 symbols are cut to
        // the first 100.
        _subs = symbols?.Take(100).ToArray();
        // Read once: the loop may clear _conn at any moment, and a connection disposed between
        // check and send throws to the caller.
        var conn = _conn;
        if (conn is not null)
            await conn.SendAsync(_subs is null ? "{\"op\":\"sub_all\"}" : StreamOps.Sub(_subs), ct).ConfigureAwait(false);
    }

    /// <summary>Stops the loop and closes the connection; <see cref="ConnectionStatus.Offline"/> afterwards.</summary>
    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling before awaiting makes the loop leave its read, backoff delay or renewal
        // instead of running on.
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        _cts.Dispose();
        _cts = null;
        _loop = null;
        // Offline is set after the loop has ended, so the loop's last status can never overwrite
        // it.
        SetStatus(ConnectionStatus.Offline);
    }

    /// <summary>Disposes with <see cref="StopAsync"/>.</summary>
    public ValueTask DisposeAsync() => new(StopAsync());

    // ===== loop ==========================================================================

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        var first = true;
        var authFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            // Connecting is shown only until the first successful connect; every later attempt
            // shows Reconnecting.
            SetStatus(first ? ConnectionStatus.Connecting : ConnectionStatus.Reconnecting);

            IStreamConnection? conn = null;
            try
            {
                conn = await _connector.ConnectAsync(_token, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _connects);
                first = false;
                // A successful connect resets the backoff, so a link that drops after a long
                // session retries at the shortest delay.
                attempt = 0;
                // The renewal budget is per refusal streak: once a renewed token connects, a later
                // refusal may renew again.
                authFailures = 0;
                _conn = conn;
                SetStatus(ConnectionStatus.Online);
                Log(JournalLevel.Info, "connected");

                var reason = await RunConnectionAsync(conn, ct).ConfigureAwait(false);
                // Cancellation also makes the read end; without this break a normal stop would log
                // a warning and back off.
                if (ct.IsCancellationRequested) break;
                Log(JournalLevel.Warning, reason);
            }
            catch (StreamAuthException)
            {
                // the server refused the token (revoked, or its session store is gone after a
                // restart): one silent renewal, then sign out
                if (++authFailures > 1 || _renewer is null)
                {
                    Log(JournalLevel.Error, "the server refused the session; sign in again");
                    SetStatus(ConnectionStatus.SignedOut);
                    _account.MarkStale();
                    // Returning leaves the loop ended while _loop still holds its task; only
                    // StopAsync resets it, so Start stays refused until then.
                    return;
                }

                string? fresh = null;
                try { fresh = await _renewer.RenewTokenAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { Log(JournalLevel.Warning, "could not renew the session: " + ex.Message); }
                // A renewer returning null and a renewer throwing both end signed out; a cancel
                // during renewal propagates out of the loop.
                if (fresh is null)
                {
                    SetStatus(ConnectionStatus.SignedOut);
                    _account.MarkStale();
                    return;
                }

                _token = fresh;
                Log(JournalLevel.Info, "session renewed");
                // Retries at once with the new token, skipping backoff and MarkStale.
                continue;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log(JournalLevel.Warning, "connection failed: " + ex.Message);
            }
            finally
            {
                // Cleared before disposal so SetSubscriptionAsync stops sending on this connection
                // as early as it can.
                _conn = null;
                if (conn is not null) await conn.DisposeAsync().ConfigureAwait(false);
            }

            if (ct.IsCancellationRequested) break;
            // Account data is kept but flagged stale for the whole time offline; the next state
            // frame replaces it.
            _account.MarkStale();
            SetStatus(ConnectionStatus.Reconnecting);
            // attempt counts failures since the last successful connect: 0, 1, 2...
            var delay = _backoff.Delay(attempt++);
            Log(JournalLevel.Info, $"reconnecting in {delay.TotalSeconds:0.0} s");
            // Waiting on _time lets a test TimeProvider drive the backoff; a stop during the wait
            // ends the loop at once.
            try { await Task.Delay(delay, _time, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Reads one connection until it dies; returns the reason.</summary>
    private async Task<string> RunConnectionAsync(IStreamConnection conn, CancellationToken ct)
    {
        // Linked so the heartbeat can abort this connection's read without cancelling the whole
        // client.
        using var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heartbeatFailed = false;

        // the server drops the selection on every reconnect: re-apply it before reading on
        if (_subs is not null)
            await conn.SendAsync(StreamOps.Sub(_subs), ct).ConfigureAwait(false);

        // Started after the resubscribe, so the first ping follows the sub message.
        var heartbeat = HeartbeatAsync(conn, connCts, () => heartbeatFailed = true);
        try
        {
            while (true)
            {
                var frame = await conn.ReceiveAsync(connCts.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    // Close code 4001 is reported as a disabled account but still reconnects after
                    // backoff like any other close.
                    return conn.CloseCode == 4001
                        ? "the server closed the stream: account disabled"
                        : "the server closed the stream";
                }
                Dispatch(frame.Value);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return heartbeatFailed
                ? $"no answer to ping within {_options.PongTimeout.TotalSeconds:0} s"
                : "connection aborted";
        }
        finally
        {
            // Stops the heartbeat however the read ended, and awaits it so it never sends on a
            // disposed connection.
            await connCts.CancelAsync().ConfigureAwait(false);
            try { await heartbeat.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task HeartbeatAsync(IStreamConnection conn, CancellationTokenSource connCts, Action onFail)
    {
        var ct = connCts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                long sent = _time.GetUtcNow().ToUnixTimeMilliseconds();
                await conn.SendAsync(StreamOps.Ping(sent), ct).ConfigureAwait(false);
                // The pong must arrive within PongTimeout of this ping; e.g. ping sent at 1000 ms
                // with a 10 s timeout needs a pong carrying ts ≥ 1000 by 11000 ms.
                await Task.Delay(_options.PongTimeout, _time, ct).ConfigureAwait(false);

                // A pong echoes its ping's ts, so any pong at least as new as this ping counts as
                // an answer.
                if (Interlocked.Read(ref _lastPongTs) < sent)
                {
                    onFail();
                    await connCts.CancelAsync().ConfigureAwait(false);
                    return;
                }

                // The wait already spent counts toward the interval: 15 s interval − 10 s timeout
                // = 5 s more. If the timeout is the longer one, pings go out back to back.
                var rest = _options.PingInterval - _options.PongTimeout;
                if (rest > TimeSpan.Zero) await Task.Delay(rest, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            onFail();
            await connCts.CancelAsync().ConfigureAwait(false);
        }
    }

    // ===== dispatch ======================================================================

    /// <summary>Routes one frame.</summary>
    public void Dispatch(ReadOnlyMemory<byte> frame)
    {
        // Every frame counts, including ones that are ignored or fail to parse.
        Interlocked.Increment(ref _frames);

        // quote frames are fixed-size binary and dominate the traffic
        if (QuoteFrameParser.IsQuoteFrame(frame.Span))
        {
            QuoteFrameParser.Apply(frame.Span, _catalog, _quotes);
            return;
        }

        // Malformed JSON throws out of Dispatch; in the loop this ends the connection as
        // "connection failed" and leads to a reconnect.
        using var doc = JsonDocument.Parse(frame);
        var root = doc.RootElement;
        if (!root.TryGetProperty("t", out var tEl) || tEl.ValueKind != JsonValueKind.String)
            return;

        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        switch (tEl.GetString())
        {
            case "hello":
                var hello = JsonSerializer.Deserialize<HelloFrame>(doc, ProtocolJson.Options)!;
                // A one-way estimate that ignores transit delay, e.g. serverTime 10 050, local 10
                // 000 gives +50 ms; it is overwritten on every hello.
                ServerOffsetMs = hello.ServerTime - now;
                ServerMode = hello.Mode;
                break;

            case "quotes":   // REST snapshot shape (non-binary fallback)
            {
                var snap = JsonSerializer.Deserialize<QuotesSnapshotFrame>(doc, ProtocolJson.Options)!;
                var slots = new List<QuoteSlot>(snap.Q.Length);
                foreach (var q in snap.Q)
                {
                    // Unknown symbols and prices that won't convert to points are dropped; the
                    // table is still fully replaced by what is left.
                    if (!_catalog.TryGet(q.Symbol, out var info)) continue;
                    if (!QuoteFrameParser.TryPoints(q.Bid, info.Digits, out var bid)) continue;
                    if (!QuoteFrameParser.TryPoints(q.Ask, info.Digits, out var ask)) continue;
                    slots.Add(new QuoteSlot(info.Index, bid, ask, q.Time, true));
                }
                // Only valid while slots is not modified, which holds here because the list is a
                // local that is not touched after this call.
                _quotes.ReplaceAll(CollectionsMarshal.AsSpan(slots));
                break;
            }

            case "state":
                _account.Replace(JsonSerializer.Deserialize<AccountStateDto>(doc, ProtocolJson.Options)!, now);
                break;

            case "ev":
            {
                var ev = JsonSerializer.Deserialize<EventFrame>(doc, ProtocolJson.Options)!;
                var refused = ev.Kind is "order_rejected" or "margin_call" or "stopout";
                Log(refused ? JournalLevel.Warning : JournalLevel.Info, Describe(ev), "trade");
                TradeEvent?.Invoke(ev);
                break;
            }

            case "pong":
                var pong = JsonSerializer.Deserialize<PongFrame>(doc, ProtocolJson.Options)!;
                if (pong.Ts is { } ts)
                {
                    // The echoed client ts is stored, so _lastPongTs is in local-clock ms, the
                    // same clock the heartbeat compares against.
                    Interlocked.Exchange(ref _lastPongTs, ts);
                    // Clamped so a local clock that jumps backward gives 0 instead of a negative
                    // RTT.
                    PingMs = (int)Math.Clamp(now - ts, 0, int.MaxValue);
                }
                break;
        }
    }

    /// <summary>Human-readable line for a trading event; the rest of the data stays in the event.</summary>
    internal static string Describe(EventFrame ev) => ev.Kind switch
    {
        "opened" when ev.Position is { } p => $"position #{p.Id} opened: {p.Side} {p.Lots} {p.Symbol} at {p.OpenPrice}",
        "closed" or "sl" or "tp" or "stopout" or "admin" when ev.Deal is { } d =>
            $"position #{d.PositionId} closed ({ev.Kind}): {d.Lots} {d.Symbol} at {d.Price}, profit {d.Profit}",
        "modified" when ev.Position is { } p => $"position #{p.Id} modified: SL {p.Sl?.ToString() ?? "none"}, TP {p.Tp?.ToString() ?? "none"}",
        "order_placed" when ev.Order is { } o => $"order #{ev.Order!.Id} placed: {o.Type} {o.Lots} {o.Symbol} at {o.Price}",
        "order_triggered" when ev.Order is not null => $"order #{ev.Order!.Id} triggered",
        ("order_cancelled" or "order_expired") when ev.Order is not null => $"order #{ev.Order!.Id} {ev.Kind[6..]}",
        "order_rejected" => "order rejected: " + ev.Error,
        "margin_call" => $"margin call: margin level {ev.Level}%",
        _ => ev.Kind
    };

    private void SetStatus(ConnectionStatus s)
    {
        // Fires only on a real change, so repeated Reconnecting during backoff raises the event
        // once.
        if (Interlocked.Exchange(ref _status, (int)s) == (int)s) return;
        StatusChanged?.Invoke(s);
    }

    private void Log(JournalLevel level, string message, string source = "stream")
    {
        _journal.Add(_time.GetUtcNow().ToUnixTimeMilliseconds(), level, source, message);
    }
}
