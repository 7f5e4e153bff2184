using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Protocol = Zalnolin.Terminal.Core.Protocol;
using Units = Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.FakeServer;

/// <summary>
/// Experimental fake: not the contract — a disagreement between this fake and
/// the written protocol is always a fix to this file, never a "fake quirk".
/// </summary>
public sealed class FakeTradingServer : IAsyncDisposable
{
    /// <summary>
    /// Route matches on the request's absolute path and method only, so the host in this URI plays
    /// no part in routing.
    /// </summary>
    public static readonly Uri BaseUri = new("http://fake.zalnolin.local/");

    private readonly TimeProvider _time;
    private readonly FakeServerOptions _o;
    /// <summary>
    /// Guards the accounts, tokens, connections, pending quotes, the id counter, the queued
    /// rejection and the request tallies. Every mutation of simulated state happens while holding
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by login. Each account carries its own positions, orders, deals and ledger.
    /// </summary>
    private readonly Dictionary<string, FakeAccount> _accounts = [];
    /// <summary>
    /// Maps a bearer token string to its account. Clearing this map makes both HTTP Auth and stream
    /// Connect refuse every old token.
    /// </summary>
    private readonly Dictionary<string, FakeAccount> _tokens = [];
    private readonly List<FakeStreamConnection> _conns = [];
    /// <summary>
    /// Indices of symbols whose prices moved since the last flush. Because it is a set, a symbol
    /// moved twice before a flush is sent once.
    /// </summary>
    private readonly HashSet<int> _pendingQuotes = [];
    /// <summary>
    /// Created lazily by Start. The ??= means a second Start call does not create a second pair of
    /// timers.
    /// </summary>
    private ITimer? _quoteTimer, _stateTimer;
    /// <summary>
    /// Makes each login token unique: the first login of 800017 gets "fake.800017.1", the next
    /// "fake.800017.2".
    /// </summary>
    private int _tokenSeq;
    /// <summary>
    /// One counter shared by positions, orders and deals. It is always pre-incremented, so the
    /// first id handed out is 1001.
    /// </summary>
    private long _nextId = 1000;
    /// <summary>
    /// A one-shot rejection code. The next trade request clears it and fails with it.
    /// </summary>
    private string? _rejectNext;
    /// <summary>
    /// Client order ids in arrival order, duplicates kept, from every trade request whose body
    /// carried one.
    /// </summary>
    private readonly List<string> _clientOrderIds = [];

    public FakeTradingServer(TimeProvider? time = null, FakeServerOptions? options = null)
    {
        _time = time ?? TimeProvider.System;
        _o = options ?? new();
        // When more symbols are asked for than the built-in list holds, synthetic ones are added.
        // Otherwise the list is cut to the first SymbolCount entries.
        var symbols = _o.SymbolCount > FakeSymbols.All.Count
            ? FakeSymbols.WithSynthetic(_o.SymbolCount)
            : FakeSymbols.All.Take(_o.SymbolCount).ToList();
        // The market reads its clock through NowMs, so a fake TimeProvider controls candle and
        // quote timestamps as well.
        Market = new FakeMarket(symbols, _o.Seed, () => NowMs, _o.TickScale);
        // Added while the account map is empty, so the built-in sample account gets account id 1.
        AddAccount("800017", "sample", "Sample Trader", 10000.00m, 500);
        Handler = new FakeHttpHandler(this);
        Connector = new FakeStreamConnector(this);
        if (_o.AutoTimers)
            Start();
    }

    public FakeMarket Market { get; }
    public HttpMessageHandler Handler { get; }
    public IStreamConnector Connector { get; }

    /// <summary>Artificial latency added to every HTTP response — lets
    /// cancellation and watchdog paths be exercised deterministically.</summary>
    public TimeSpan ResponseDelay { get; set; } = TimeSpan.Zero;
    /// <summary>When true, stream connection attempts fail as if the host were down.</summary>
    public bool RefuseStreams { get; set; }
    /// <summary>When true, the server swallows client pings — lets the watchdog path
    /// be exercised without dropping the connection (a half-open socket).</summary>
    public bool IgnorePings { get; set; }

    /// <summary>
    /// Counts only POST /v1/orders. It is raised before validation and before a queued rejection,
    /// so rejected and invalid orders are counted too.
    /// </summary>
    public int OrdersReceived { get; private set; }
    /// <summary>Every trade request that reached the server — rejected or accepted.</summary>
    public int TradeRequestsReceived { get; private set; }
    public int StreamConnects { get; private set; }
    /// <summary>
    /// Returns the live list, so later trade requests show up in a reference taken earlier.
    /// </summary>
    public IReadOnlyList<string> ReceivedClientOrderIds => _clientOrderIds;

    public long NowMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Counts deal and ledger history requests. It is raised before Auth runs, so unauthorized
    /// requests are counted as well.
    /// </summary>
    public int HistoryRequests { get; private set; }

    /// <summary>
    /// A code of "outcome_unknown" later turns into a 503. Any other code becomes a 400.
    /// </summary>
    public void RejectNextOrder(string code)
    {
        lock (_gate) _rejectNext = code;
    }

    public IReadOnlyList<(long Id, string Symbol, string Side, long Volume, long? Sl, long? Tp)> PositionsOf(string login = "800017")
    {
        // The Dictionary indexer throws KeyNotFoundException for an unknown login. The result is a
        // list built under the lock, so later trades do not change it.
        lock (_gate) return _accounts[login].Positions
            .Select(p => (p.Id, p.Symbol, p.Side, p.Volume, p.Sl, p.Tp)).ToList();
    }

    public IReadOnlyList<(long Id, string Symbol, string Type, long Price, long? Sl, long? Tp, long? Expiry)> OrdersOf(string login = "800017")
    {
        lock (_gate) return _accounts[login].Orders
            .Select(o => (o.Id, o.Symbol, o.Type, o.Price, o.Sl, o.Tp, o.Expiry)).ToList();
    }

    /// <summary>Kill every open stream without a close frame (a network failure).</summary>
    public void DropStreams()
    {
        FakeStreamConnection[] all;
        // The list is cleared under the lock, so OpenStreams reads zero at once, and nothing new
        // reaches these connections. The closes themselves run after the lock is released.
        lock (_gate) { all = _conns.ToArray(); _conns.Clear(); }
        // 1006 is the WebSocket status for an abnormal closure with no close frame.
        foreach (var c in all) c.ServerClose(1006);
    }

    /// <summary>Invalidate every token so the next stream connect must re-login —
    /// simulates the fake server restarting.</summary>
    public void ExpireTokens()
    {
        // Streams that are already open stay up. Only new HTTP calls and new stream connects are
        // refused.
        lock (_gate) _tokens.Clear();
    }

    public void Restart()
    {
        // Tokens are expired before the drop, so a client that reconnects as soon as its stream
        // dies cannot reuse the token it already has.
        ExpireTokens();
        DropStreams();
    }

    public int OpenStreams { get { lock (_gate) return _conns.Count; } }

    public void AddAccount(string login, string password, string name, decimal balance, int leverage)
    {
        // The id is the count before insertion, so a second new account gets 2. Reusing a login
        // replaces that account with fresh, empty state.
        lock (_gate) _accounts[login] = new FakeAccount(_accounts.Count + 1, login, password, name, balance, leverage);
    }

    public void Start()
    {
        // Quotes are ticked every 100 ms and account state is pushed every 250 ms, each first
        // firing one period after Start, measured on the supplied TimeProvider.
        _quoteTimer ??= _time.CreateTimer(_ => TickOnce(), null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        _stateTimer ??= _time.CreateTimer(_ => PushStateOnce(), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
    }

    public void SeedSamplePositions(string login = "800017")
    {
        lock (_gate)
        {
            var a = _accounts[login];
            var now = NowMs;
            // Goes through OpenLocked so that each seeded position also gets an opening deal and
            // an "opened" event. Prices are scaled integer points offset from the live bid or ask.
            // Volume 5000 is 0.5 lots, because volume is lots times 10000.
            OpenLocked(a, "EURUSD", "buy", 5000, Market.Bid(Market.IndexOf("EURUSD")) - 214, now - 5 * 3600_000L, "sample");
            // 93600_000 ms is 26 hours, so this position opens the day before.
            OpenLocked(a, "XAUUSD", "sell", 1000, Market.Ask(Market.IndexOf("XAUUSD")) + 1835, now - (93600_000L), "sample");
            OpenLocked(a, "US30", "buy", 10000, Market.Ask(Market.IndexOf("US30")) - 1240, now - 2 * 3600_000L, "sample");
            OpenLocked(a, "USDJPY", "sell", 20000, Market.Bid(Market.IndexOf("USDJPY")) - 96, now - 47 * 60_000L, "sample");
            var gbp = Market.IndexOf("GBPUSD");
            // Added directly to the list, so this order skips the distance check that
            // CheckPendingPrice applies to placed orders. It sits 350 points under the GBPUSD bid.
            a.Orders.Add(new FakeOrder(++_nextId, "GBPUSD", "buy_limit", 3000, Market.Bid(gbp) - 350, null, null, null,
                now - 12 * 60_000L, "sample"));
        }
    }

    /// <summary>Breadth of closed deals so the history screen has something to page
    /// through, plus a short balance ledger.</summary>
    public void SeedSampleHistory(string login = "800017")
    {
        lock (_gate)
        {
            var a = _accounts[login];
            var now = NowMs;
            // Seeded from the options seed, so the same seed always yields the same history.
            var rng = new Random(_o.Seed * 31 + 5);
            string[] syms = ["EURUSD", "GBPUSD", "XAUUSD", "USDJPY", "US30", "BTCUSD", "EURJPY"];
            var made = new List<Protocol.DealDto>();
            var won = 0m;
            // 24 round trips cycle through the symbol list. A name the market does not hold, which
            // can happen with a small SymbolCount, is skipped.
            for (var i = 0; i < 24; i++)
            {
                var name = syms[i % syms.Length];
                var s = Market.IndexOf(name);
                if (s < 0) continue;
                var side = rng.Next(2) == 0 ? "buy" : "sell";
                // 1 to 10 thousand scaled units, which is 0.1 to 1.0 lots.
                var vol = rng.Next(1, 11) * 1000L;
                // The day offset falls from 20 days back at i = 0 to 2 days back at i = 23
                // (23*19/24 = 18). Then 10 to 190 extra minutes are subtracted.
                var opened = now - 86_400_000L * (20 - (i * 19 / 24)) - rng.Next(1, 20) * 600_000L;
                // Each trade is held from 30 minutes (2 × 15 min) up to 9.75 hours (39 × 15 min).
                var closed = opened + rng.Next(2, 40) * 900_000L;
                var halfSpread = Market.Symbols[s].SpreadPoints;
                // The open price is the current bid shifted by up to ±60 times the symbol's
                // spread.
                var open = Market.Bid(s) + (long)((rng.NextDouble() - .5) * halfSpread * 120);
                // The factor lies in [-0.45, 0.55), so most trades move in the trade's favour. It
                // is negated for sells so that a positive move is a gain either way.
                var cl = open + (long)((rng.NextDouble() - .45) * halfSpread * 40) * (side == "buy" ? 1 : -1);

                // A commission of 3.5 per lot, as a negative amount. For example, 0.5 lots gives
                // -1.75.
                var fee = Math.Round(-3.5m * Lots(vol), 2);
                // Drawn from the shared counter so it does not collide with live ids. The deal ids
                // are renumbered below, but position ids are kept.
                var positionId = ++_nextId;
                var openDeal = new Protocol.DealDto(++_nextId, a.Id, positionId, null, name, side, "in", Lots(vol),
                    Market.ToPrice(open, s), opened, 0m, fee, 0m, "client", "");
                made.Add(openDeal);

                // Trade 7 is closed in two halves. The second fill is 3 spreads further and 30
                // minutes later, which gives the history a partial close.
                var parts = i == 7 ? 2 : 1;
                for (var p = 0; p < parts; p++)
                {
                    var v = parts == 2 ? vol / 2 : vol;
                    var fillClose = cl + p * halfSpread * 3;
                    var profit = Math.Round(ProfitUsd(s, side, v, open, fillClose), 2);
                    var swap = (closed - opened) > 43_200_000L ? Math.Round(-0.8m * Lots(v), 2) : 0m;
                    made.Add(new Protocol.DealDto(++_nextId, a.Id, positionId, null, name, side == "buy" ? "sell" : "buy",
                        "out", Lots(v), Market.ToPrice(fillClose, s), closed + p * 1800_000L, profit, 0m, swap,
                        i == 17 ? "tp" : i == 11 ? "sl" : "client", ""));
                    // Accumulates the net result of all seeded trades, so the ledger below can be
                    // sized to match the balance.
                    won += profit + swap;
                }
                won += fee;
            }
            made.Sort((x, y) => x.Time.CompareTo(y.Time));
            // After sorting by time, the ids are rewritten to 100, 101, … in time order, so later
            // trades get higher ids. The front-insert below places them ahead of any deals already
            // on the account.
            var ids = made.Select((d, n) => d with { Id = 100 + n }).ToList();
            a.Deals.InsertRange(0, ids);

            // The opening deposit is chosen so that the ledger plus trade results land on the
            // current balance. For example, balance 10000 and won 120 give 10000 - 5000 + 500 -
            // 100 - 120 = 5280, and 5000 + 5280 + 100 - 500 + 120 = 10000.
            var opening = a.Balance - 5000m - -500m - 100m - won;
            var bal = 0m;
            foreach (var (time, type, amount, note) in new[]
            {
                (now - 86_400_000L * 22, "deposit", 5000m, "Card deposit"),
                (now - 86_400_000L * 12, "deposit", opening, "Bank transfer"),
                (now - 86_400_000L *  9, "bonus", 100m, "Welcome bonus"),
                (now - 86_400_000L *  4, "withdrawal", -500m, "Withdrawal to card"),
            })
            {
                // A running total of ledger amounts only, written as balanceAfter. The first
                // entry's id is 50, or more if the ledger already has rows.
                bal += amount;
                a.Ledger.Add(new FakeLedger(a.Ledger.Count + 50, type, Math.Round(amount, 2), Math.Round(bal, 2), note, time));
            }
        }
    }

    /// <summary>A page-size stress fixture — an account with a long deal history.</summary>
    public void SeedManyDeals(int count, string login = "800017")
    {
        lock (_gate)
        {
            var a = _accounts[login];
            var now = NowMs;
            // Ids fall as the deals get older, and every later live deal gets a higher one.
            for (var i = 0; i < count; i++)
                a.Deals.Insert(0, new Protocol.DealDto(_nextId + count - i, a.Id, 5_000_000 + i, null, "EURUSD", "sell", "out",
                    0.1m, 1.08m, now - (i + 1) * 60_000L, 1, 0, 0, "client", ""));
            // Moves the counter past the highest id used, so the next pre-incremented id is above
            // all seeded deals.
            _nextId += count;
        }
    }

    /// <summary>Filter a history collection by strictly-increasing id and validate the
    /// bounds — exactly what the real adapter promises, including 400 on out-of-range.</summary>
    private static IEnumerable<T> HistoryPage<T>(IEnumerable<T> rows, Func<T, long> id, Func<T, long> time, Dictionary<string, string> q)
    {
        // A missing key yields null. Present values are parsed as invariant integers.
        long? Get(string k) => q.TryGetValue(k, out var v) ? long.Parse(v, CultureInfo.InvariantCulture) : null;
        // Defaults to 100 rows. Anything outside 1 to 500 is rejected before any filtering.
        var limit = (int)(Get("limit") ?? 100);
        if (limit is < 1 or > 500)
            throw new FakeApiError(400, "bad_request", "limit: out of range");
        // from and to bound the row time inclusively. beforeId excludes ids at or above it, so the
        // smallest id on a page, sent back as beforeId, fetches the next older page. For example,
        // with ids 1 to 250 and limit 100, the pages are 250–151, then 150–51.
        var from = Get("from"); var to = Get("to"); var before = Get("beforeId");
        return rows.Where(r =>
                (from is null || time(r) >= from) &&
                (to is null || time(r) <= to) &&
                (before is null || id(r) < before))
            .OrderByDescending(id)
            .Take(limit)
            .ToArray();
    }

    // ----- HTTP routing ---------------------------------------------------

    internal async Task<HttpResponseMessage> HandleAsync(HttpRequestMessage req, CancellationToken ct)
    {
        (int status, object body) r;
        // Route either returns a status with a body, or throws FakeApiError, which becomes an
        // error object with code and message under the same status.
        try { r = Route(req); }
        catch (FakeApiError e)
        {
            r = (e.Status, new { error = new { code = e.Code, message = e.Message } });
        }
        // The delay comes after routing, so the state change has already happened when a canceled
        // wait throws. Delaying on the supplied TimeProvider lets a fake clock drive it.
        if (ResponseDelay > TimeSpan.Zero)
            await Task.Delay(ResponseDelay, _time, ct).ConfigureAwait(false);
        return new HttpResponseMessage((HttpStatusCode)r.status)
        {
            Content = new StringContent(JsonSerializer.Serialize(r.body, ProtocolJson.Options), Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// Blocks on the content read. A request with no content is treated as an empty JSON object.
    /// </summary>
    private static string Body(HttpRequestMessage req) =>
        req.Content is not null ? req.Content.ReadAsStringAsync().GetAwaiter().GetResult() : "{}";

    private (int Status, object Body) Route(HttpRequestMessage req)
    {
        var path = req.RequestUri!.AbsolutePath;
        var q = ParseQuery(req.RequestUri.Query);
        var method = req.Method.Method;
        // Every route runs under the lock, so HTTP handling never interleaves with a tick, a state
        // push or a stream event.
        lock (_gate)
        {
            // Fixed paths match exactly on the (method, path) tuple. Paths that carry an id are
            // matched by prefix in the default branch.
            switch ((method, path))
            {
                case ("GET", "/v1/meta"):
                    // The last field is 1 only when a minimum client version is configured, and
                    // null otherwise.
                    return (200, new MetaDto("Tidegate Sample", _o.Mode, true, "sample", NowMs,
                        ["M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN"], _o.MinClientVersion, _o.MinClientVersion is null ? null : 1));
                case ("POST", "/v1/auth/login"):
                    var login = ProtocolJson.Deserialize<LoginRequest>(Body(req));
                    // A login shorter than 3 characters is a 400. An unknown login and a wrong
                    // password give the same 401.
                    if (login.Login is null || login.Login.Length < 3) throw new FakeApiError(400, "bad_request", "login: too short");
                    if (!_accounts.TryGetValue(login.Login, out var a) || a.Password != login.Password)
                        throw new FakeApiError(401, "bad_credentials", "wrong login or password");
                    // Each login issues a new token and leaves earlier tokens valid.
                    var token = $"fake.{a.Login}.{++_tokenSeq}";
                    _tokens[token] = a;
                    var state1 = StateOf(a);
                    return (200, new LoginResponse(token, state1.Account, state1.Positions, state1.Orders, _o.Mode));
                case ("GET", "/v1/account"):
                    return (200, StateOf(Auth(req)));
                case ("GET", "/v1/positions"):
                    return (200, StateOf(Auth(req)).Positions);
                case ("GET", "/v1/orders"):
                    return (200, StateOf(Auth(req)).Orders);
                case ("GET", "/v1/symbols"):
                    return (200, Market.Symbols.Select(SymbolView).ToArray());
                case ("GET", "/v1/quotes"):
                    // The quotes route also works without credentials. An Authorization header
                    // that is present but unknown still gets a 401.
                    if (req.Headers.Authorization is not null) Auth(req);
                    return (200, Enumerable.Range(0, Market.Symbols.Count).Select(QuoteView).ToArray());
                case ("GET", "/v1/candles"):
                    // A missing symbol is looked up as "". A negative index from this lookup is a
                    // 404.
                    var cs = Market.IndexOf(q.GetValueOrDefault("symbol") ?? "");
                    if (cs < 0) throw new FakeApiError(404, "unknown_symbol", "unknown symbol");
                    if (!Timeframes.TryParseWire(q.GetValueOrDefault("tf") ?? "M5", out var tf))
                        throw new FakeApiError(400, "bad_timeframe", "bad timeframe");
                    // Defaults are timeframe M5 and 300 candles. The count must be 1 to 1000, and
                    // "before" is optional.
                    var limit = int.Parse(q.GetValueOrDefault("limit") ?? "300", CultureInfo.InvariantCulture);
                    if (limit is < 1 or > 1000) throw new FakeApiError(400, "bad_request", "limit: out of range");
                    long? before = q.TryGetValue("before", out var b) ? long.Parse(b, CultureInfo.InvariantCulture) : null;
                    return (200, Market.Candles(cs, tf, limit, before));
                case ("POST", "/v1/orders"):
                    return (200, PlaceOrder(Auth(req), ProtocolJson.Deserialize<OrderRequest>(Body(req))));
                case ("GET", "/v1/calc"):
                    var ca = Auth(req);
                    var ci = Market.IndexOf(q.GetValueOrDefault("symbol") ?? "");
                    if (ci < 0) throw new FakeApiError(404, "unknown_symbol", "unknown symbol");
                    // A missing lots value counts as zero volume.
                    var lots = ParseLots(q.GetValueOrDefault("lots") ?? "0");
                    var cSym = Market.Symbols[ci];
                    // Margin is priced at the current ask, like a buy.
                    var margin = Math.Round(MarginUsd(ci, lots, Market.Ask(ci), ca), 2);
                    // The value of a one-point move for the requested volume, in USD. For example,
                    // with a contract size of 100000, 5 digits and 1 lot (10000), it is 100000 × 1
                    // / 100000 = 1.
                    var perLot = Math.Round(ToUsd(ci, cSym.ContractSize * lots / 10000m / Pow(cSym.Digits)), 4);
                    return (200, new CalcDto(cSym.Name, Lots(lots), ca.Leverage, margin, perLot, "USD", cSym.SpreadPoints));
                case ("GET", "/v1/history/deals"):
                    HistoryRequests++;
                    return (200, HistoryPage(Auth(req).Deals, x => x.Id, x => x.Time, q));
                case ("GET", "/v1/history/ledger"):
                {
                    HistoryRequests++;
                    var aL = Auth(req);
                    // Each ledger row is reshaped into the wire form, with a fixed balance bucket,
                    // USD currency and a key derived from the row id.
                    return (200, HistoryPage(aL.Ledger, x => x.Id, x => x.Time, q).Select(l => new
                    {
                        id = l.Id, accountId = aL.Id, type = l.Type, bucket = "balance",
                        amount = l.Amount, balanceAfter = l.BalanceAfter, currency = "USD",
                        docRef = (string?)null, idempotencyKey = $"idem-{l.Id}", note = l.Note,
                        actor = "staff:finance-7", time = l.Time
                    }).ToArray());
                }
                default:
                    if (method == "POST" && path == "/v1/positions/close-symbol")
                    {
                        var body0 = Body(req);
                        // TradeAuth runs before the feature check, so even when the route is off
                        // the request is counted and consumes a queued rejection before the 404.
                        var credentialsFirst = TradeAuth(req, body0);
                        if (!_o.CloseSymbolRoute)
                            throw new FakeApiError(404, "not_found", "Route POST:/v1/positions/close-symbol not found");
                        using var doc = JsonDocument.Parse(body0);
                        // A missing or null symbol becomes "", which fails the lookup with 404.
                        var sym = doc.RootElement.TryGetProperty("symbol", out var se) ? se.GetString() ?? "" : "";
                        if (Market.IndexOf(sym) < 0)
                            throw new FakeApiError(404, "unknown_symbol", "unknown symbol");
                        var n = 0;
                        // Iterates a copy because CloseLocked removes each position from the list.
                        // When no position is on that symbol, the result reports 0.
                        foreach (var p in credentialsFirst.Positions.Where(p => p.Symbol == sym).ToArray())
                        {
                            CloseLocked(credentialsFirst, p, p.Volume, "closed");
                            n++;
                        }
                        return (200, new CloseAllResultDto(n, Snapshot(credentialsFirst)));
                    }
                    if (method == "POST" && path == "/v1/positions/close-all")
                    {
                        var pa = TradeAuth(req, Body(req));
                        var n = 0;
                        // Every open position is closed in full at the current price, one deal and
                        // one event each.
                        foreach (var p in pa.Positions.ToArray())
                        {
                            CloseLocked(pa, p, p.Volume, "closed");
                            n++;
                        }
                        return (200, new CloseAllResultDto(n, Snapshot(pa)));
                    }
                    if (method == "POST" && path.StartsWith("/v1/positions/", StringComparison.Ordinal) && path.EndsWith("/close", StringComparison.Ordinal))
                    {
                        var bodyC = Body(req);
                        var acC = TradeAuth(req, bodyC);
                        // The text between "/v1/positions/" and "/close" is the position id.
                        var id = long.Parse(path["/v1/positions/".Length..^"/close".Length], CultureInfo.InvariantCulture);
                        var p = acC.Positions.FirstOrDefault(x => x.Id == id) ?? throw new FakeApiError(404, "position_not_found", "position not found");
                        using var doc = JsonDocument.Parse(bodyC);
                        // The lots property is read from its raw text, so the JSON may carry it as
                        // a string or as a number.
                        var lotsC = doc.RootElement.TryGetProperty("lots", out var cle) ? ParseLots(cle.ToString()) : (long?)null;
                        var cSymp = Market.Symbols[Market.IndexOf(p.Symbol)];
                        // A partial close must be a positive multiple of the lot step and no
                        // larger than the position. For example, with a step of 0.01 (100 scaled),
                        // closing 5000 of 10000 passes, and 5050 fails. Closing exactly the full
                        // volume skips the step test.
                        if (lotsC is { } cl && (cl <= 0 || cl > p.Volume || (cl != p.Volume && cl % Units.Scaled.From(cSymp.LotStep, 4) != 0)))
                            throw new FakeApiError(400, "bad_volume", "close volume must be in lot steps and not more than the position");
                        var t = CloseLocked(acC, p, lotsC ?? p.Volume, "closed");
                        return (200, new CloseResultDto(t, Snapshot(acC)));
                    }
                    if (method == "PATCH" && path.StartsWith("/v1/positions/", StringComparison.Ordinal))
                    {
                        var rawP = Body(req);
                        var acP = TradeAuth(req, rawP);
                        var id = long.Parse(path["/v1/positions/".Length..], CultureInfo.InvariantCulture);
                        var p = acP.Positions.FirstOrDefault(x => x.Id == id) ?? throw new FakeApiError(404, "position_not_found", "position not found");
                        var s = Market.IndexOf(p.Symbol);
                        var request = ProtocolJson.Deserialize<ModifyPositionRequest>(rawP);
                        var digits = Market.Symbols[s].Digits;
                        // Level turns both a missing value and zero into null, so sending 0
                        // removes a stop.
                        var sl = Level(request.Sl, digits);
                        var tp = Level(request.Tp, digits);
                        // The stops are measured from the price the position would close at: the
                        // bid for a buy, the ask for a sell.
                        CheckStops(s, p.Side, p.Side == "buy" ? Market.Bid(s) : Market.Ask(s), sl, tp);
                        p.Sl = sl; p.Tp = tp;
                        acP.Dirty = true;
                        Emit(acP, new { t = "ev", accountId = acP.Id, kind = "modified", position = PosView(acP, p) });
                        return (200, PosView(acP, p));
                    }
                    if (method == "PATCH" && path.StartsWith("/v1/orders/", StringComparison.Ordinal))
                    {
                        var rawO = Body(req);
                        var acO = TradeAuth(req, rawO);
                        var id = long.Parse(path["/v1/orders/".Length..], CultureInfo.InvariantCulture);
                        var o = acO.Orders.FirstOrDefault(x => x.Id == id) ?? throw new FakeApiError(404, "order_not_found", "order not found");
                        var s = Market.IndexOf(o.Symbol);
                        var request = ProtocolJson.Deserialize<ModifyOrderRequest>(rawO);
                        var digits = Market.Symbols[s].Digits;
                        var price = ParsePrice(request.Price, digits);
                        var sl = Level(request.Sl, digits);
                        var tp = Level(request.Tp, digits);
                        CheckPendingPrice(s, o.Type, price);
                        CheckStops(s, o.Type.StartsWith("buy", StringComparison.Ordinal) ? "buy" : "sell", price, sl, tp);
                        // The record is replaced at the same index, so the list order is kept.
                        // Expiry takes the request's value, so leaving it out clears any expiry.
                        var o2 = o with { Price = price, Sl = sl, Tp = tp, Expiry = request.Expiry };
                        acO.Orders[acO.Orders.IndexOf(o)] = o2;
                        acO.Dirty = true;
                        return (200, OrdView(o2));
                    }
                    if (method == "DELETE" && path.StartsWith("/v1/orders/", StringComparison.Ordinal))
                    {
                        // There is no body to read, so no client order id is recorded for a
                        // cancel.
                        var acO = TradeAuth(req, null); 
                        var id = long.Parse(path["/v1/orders/".Length..], CultureInfo.InvariantCulture);
                        var o = acO.Orders.FirstOrDefault(x => x.Id == id) ?? throw new FakeApiError(404, "order_not_found", "order not found");
                        acO.Orders.Remove(o);
                        acO.Dirty = true;
                        Emit(acO, new { t = "ev", accountId = acO.Id, kind = "order_cancelled", order = OrdView(o) });
                        return (200, new OkDto(true));
                    }
                    throw new FakeApiError(404, "not_found", $"Route {method}:{path} not found");
            }
        }
    }

    private FakeAccount Auth(HttpRequestMessage req)
    {
        // Only the exact "Bearer" scheme with a token currently in the map passes. Anything else
        // is the same 401.
        if (req.Headers.Authorization is { Scheme: "Bearer" } h && h.Parameter is not null && _tokens.TryGetValue(h.Parameter, out var a))
            return a;
        throw new FakeApiError(401, "unauthorized", "sign in again");
    }

    /// <summary>Authenticate a trade request, tally it and record its client order id,
    /// then consume a queued rejection if one is pending.</summary>
    private FakeAccount TradeAuth(HttpRequestMessage req, string? body)
    {
        var a = Auth(req);
        // Counted before the rejection check, so a rejected request still shows in
        // TradeRequestsReceived.
        TradeRequestsReceived++;
        if (body is not null)
        {
            using var doc = JsonDocument.Parse(body);
            // Only a string clientOrderId on an object body is recorded. Other shapes are ignored.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("clientOrderId", out var v) && v.ValueKind == JsonValueKind.String)
                _clientOrderIds.Add(v.GetString()!);
        }
        if (_rejectNext is { } code)
        {
            _rejectNext = null;
            // The queued code is cleared first, so only one request fails with it.
            throw new FakeApiError(code == "outcome_unknown" ? 503 : 400, code, "rejected by the fake server");
        }
        return a;
    }

    private object PlaceOrder(FakeAccount a, OrderRequest req)
    {
        OrdersReceived++;
        TradeRequestsReceived++;
        if (req.ClientOrderId is not null)
            _clientOrderIds.Add(req.ClientOrderId);
        if (_rejectNext is { } code)
        {
            _rejectNext = null;
            // Unlike other trade routes, a rejected order also sends an "order_rejected" event to
            // the account's streams before failing.
            Emit(a, new { t = "ev", accountId = a.Id, kind = "order_rejected", error = code });
            throw new FakeApiError(code == "outcome_unknown" ? 503 : 400, code, "rejected by the fake server");
        }
        var idx = Market.IndexOf(req.Symbol);
        if (idx < 0) throw new FakeApiError(404, "unknown_symbol", req.Symbol);
        var sym = Market.Symbols[idx];
        var vol = ParseLots(req.Lots);
        // Lot limits are scaled by 10^4 to match volume units. For example, MinLot 0.01 becomes
        // 100, so 150 fails the step test.
        long min = Units.Scaled.From(sym.MinLot, 4), max = Units.Scaled.From(sym.MaxLot, 4), step = Units.Scaled.From(sym.LotStep, 4);
        if (vol < min || vol > max || vol % step != 0)
            throw new FakeApiError(400, "bad_volume", $"volume must be {sym.MinLot} to {sym.MaxLot} in steps of {sym.LotStep}");
        var sl = Level(req.Sl, sym.Digits);
        var tp = Level(req.Tp, sym.Digits);

        if (req.Type == "market")
        {
            if (req.Side is not ("buy" or "sell")) throw new FakeApiError(400, "bad_side", "side required");
            // A buy fills at the ask and a sell at the bid.
            var market = req.Side == "buy" ? Market.Ask(idx) : Market.Bid(idx);
            if (_o.InstantExecution && req.ExpectedPrice is null)
                throw new FakeApiError(400, "expected_price_required", "send expectedPrice");
            if (req.ExpectedPrice is { } ep)
            {
                var expected = ParsePrice(ep, sym.Digits);
                // The client's allowed deviation is capped by the group limit when one is set.
                // Without a group limit, instant execution with no client value means zero
                // deviation, so the price must match exactly. When neither applies, no price check
                // is made.
                var deviation = req.MaxDeviationPoints is { } d ? long.Parse(d, CultureInfo.InvariantCulture) : null as long?;
                if (_o.GroupMaxDeviationPoints is { } g)
                    deviation = deviation is { } x ? Math.Min(x, g) : g;
                else if (deviation is null && _o.InstantExecution)
                    deviation = 0;
                // For example, with a market of 108012, an expected price of 108010 and 1 point
                // allowed, the gap of 2 gives a 409 requote.
                if (deviation is { } allowed && Math.Abs(market - expected) > allowed)
                    throw new FakeApiError(409, "requote", "price changed");
            }
            CheckStops(idx, req.Side, req.Side == "buy" ? Market.Bid(idx) : Market.Ask(idx), sl, tp);
            var margin = MarginUsd(idx, vol, market, a);
            // Free margin is taken from a full snapshot, which includes the floating profit of
            // open positions.
            if (FreeMargin(a) < margin) throw new FakeApiError(400, "no_money", "not enough free margin");
            var p = OpenLocked(a, sym.Name, req.Side, vol, market, NowMs, req.Comment ?? "", sl, tp);
            return new { position = PosView(a, p), account = Snapshot(a) };
        }

        if (req.Type is not ("buy_limit" or "sell_limit" or "buy_stop" or "sell_stop"))
            throw new FakeApiError(400, "bad_request", "type: invalid");
        if (req.Price is null) throw new FakeApiError(400, "bad_price", "price required");
        var price = ParsePrice(req.Price, sym.Digits);
        CheckPendingPrice(idx, req.Type, price);
        // A pending order's stops are measured from its own trigger price, not from the market.
        CheckStops(idx, req.Type.StartsWith("buy", StringComparison.Ordinal) ? "buy" : "sell", price, sl, tp);
        var o = new FakeOrder(++_nextId, sym.Name, req.Type, vol, price, sl, tp, req.Expiry, NowMs, req.Comment ?? "");
        a.Orders.Add(o);
        a.Dirty = true;
        Emit(a, new { t = "ev", accountId = a.Id, kind = "order_placed", order = OrdView(o) });
        return new { order = OrdView(o) };
    }

    private void CheckStops(int i, string side, long reference, long? sl, long? tp)
    {
        // Lifted comparisons with a null operand are false, so absent stops pass both this test
        // and the distance test.
        if (sl <= 0 || tp <= 0) throw new FakeApiError(400, "bad_stops", "invalid level");
        var d = Market.Symbols[i].StopsLevelPoints;
        // With reference 108000 and a 10-point stops level, a buy needs SL ≤ 107990 and TP ≥
        // 108010, so a stop loss of 107995 fails. A sell mirrors this.
        var bad = side == "buy" ? sl > reference - d || tp < reference + d : sl < reference + d || tp > reference - d;
        if (bad) throw new FakeApiError(400, "bad_stops", $"stop loss or take profit too close (min {d} points)");
    }

    private void CheckPendingPrice(int i, string type, long price)
    {
        var d = Market.Symbols[i].StopsLevelPoints;
        var bid = Market.Bid(i);
        var ask = Market.Ask(i);
        // Limits must sit at least the stops level beyond the market on the favourable side, and
        // stops beyond it on the other side. For example, with ask 108012 and d 10, a buy_limit
        // needs a price of at most 108002.
        var ok = price > 0 && (type switch
        {
            "buy_limit" => price <= ask - d,
            "buy_stop" => price >= ask + d,
            "sell_limit" => price >= bid + d,
            "sell_stop" => price <= bid - d,
            _ => false
        });
        if (!ok) throw new FakeApiError(400, "bad_price", $"pending price too close to market (min {d} points)");
    }

    /// <summary>
    /// Both null and a parsed zero mean "no level".
    /// </summary>
    private static long? Level(string? v, int digits) =>
        v is null ? null : (ParsePrice(v, digits) is var p && p != 0 ? p : null);

    private FakePosition OpenLocked(FakeAccount a, string symbol, string side, long vol, long price, long time, string comment, long? sl = null, long? tp = null)
    {
        // The position takes one id and its opening deal the next.
        var p = new FakePosition(++_nextId, symbol, side, vol, price, time, sl, tp, comment);
        a.Positions.Add(p);
        a.Dirty = true;
        var deal = new Protocol.DealDto(++_nextId, a.Id, p.Id, null, symbol, side, "in", Lots(vol), Market.ToPrice(price, Market.IndexOf(symbol)), time, 0m, 0m, 0m, "client", comment);
        a.Deals.Add(deal);
        Emit(a, new { t = "ev", accountId = a.Id, kind = "opened", position = PosView(a, p), deal });
        return p;
    }

    private Protocol.DealDto CloseLocked(FakeAccount a, FakePosition p, long vol, string kind)
    {
        var idx = Market.IndexOf(p.Symbol);
        // A buy closes at the bid and a sell at the ask.
        var close = p.Side == "buy" ? Market.Bid(idx) : Market.Ask(idx);
        var profit = Math.Round(ProfitUsd(idx, p.Side, vol, p.OpenPrice, close), 2);
        // Realized profit goes straight to the balance.
        a.Balance += profit;
        var full = vol >= p.Volume;
        // Closing at least the full volume removes the position. Less than that only shrinks it,
        // and the id and open price stay the same.
        if (full) a.Positions.Remove(p); else p.Volume -= vol;
        var deal = new Protocol.DealDto(++_nextId, a.Id, p.Id, null, p.Symbol, p.Side == "buy" ? "sell" : "buy", "out",
            Lots(vol), Market.ToPrice(close, idx), NowMs, profit, 0m, 0m, "client", p.Comment);
        a.Deals.Add(deal);
        a.Dirty = true;
        // The event kind comes from the caller, and "full" tells clients whether the position is
        // gone.
        Emit(a, new { t = "ev", accountId = a.Id, kind, deal, full });
        return deal;
    }

    // ----- stream ---------------------------------------------------------

    internal FakeStreamConnection Connect(string token)
    {
        lock (_gate)
        {
            // Checked before the token, so a refused stream throws IOException even for a valid
            // token.
            if (RefuseStreams) throw new IOException("connection refused (fake)");
            if (!_tokens.TryGetValue(token, out var a))
                throw new StreamAuthException("stream login refused (401)");
            StreamConnects++;
            var c = new FakeStreamConnection(this, a);
            _conns.Add(c);
            // Each new stream gets a hello frame first, then a snapshot of every symbol's quote.
            c.Push(JsonSerializer.Serialize(new { t = "hello", mode = _o.Mode, serverTime = NowMs }, ProtocolJson.Options));
            c.Push(JsonSerializer.Serialize(new { t = "quotes", q = Enumerable.Range(0, Market.Symbols.Count).Select(QuoteView).ToArray() }, ProtocolJson.Options));
            // Marks the account so the next state push reaches this stream even when the account
            // has no positions.
            a.Dirty = true;
            return c;
        }
    }

    internal void OnClientMessage(FakeStreamConnection c, string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A message without "op", or with an unknown op, is dropped silently.
            var op = doc.RootElement.TryGetProperty("op", out var o) ? o.GetString() : null;
            switch (op)
            {
                case "ping":
                    if (!IgnorePings)
                        c.Push($"{{\"t\":\"pong\",\"ts\":{(doc.RootElement.TryGetProperty("ts", out var ts) ? ts.GetRawText() : "null")}}}");
                    break;
                case "sub"
                    when doc.RootElement.TryGetProperty("symbols", out var syms) && syms.ValueKind == JsonValueKind.Array:
                    lock (_gate) c.Subs = syms.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Take(100).ToHashSet();
                    break;
                case "sub_all":
                    // A null subscription means every symbol.
                    lock (_gate) c.Subs = null;
                    break;
            }
        }
        catch (JsonException) { /* malformed client message — ignore */ }
    }

    internal void Remove(FakeStreamConnection c)
    {
        lock (_gate) _conns.Remove(c);
    }

    // ----- simulation -----------------------------------------------------

    public void TickOnce()
    {
        lock (_gate)
        {
            // Moved symbols are queued first, so pending orders are checked against the new
            // prices.
            foreach (var i in Market.Step(_o.MoveProbability)) _pendingQuotes.Add(i);
            // Fill and expiry events are pushed before the quote frame of the same tick.
            CheckPendingLocked();
            FlushQuotesLocked();
        }
    }

    /// <summary>Force a mid move on one symbol and flush immediately (for deterministic tests).</summary>
    public void SetMid(string symbol, long mid)
    {
        lock (_gate)
        {
            var i = Market.IndexOf(symbol);
            Market.SetMid(i, mid);
            _pendingQuotes.Add(i);
            CheckPendingLocked();
            FlushQuotesLocked();
        }
    }

    private void FlushQuotesLocked()
    {
        // Moves are discarded even when no stream is open, so they do not pile up for a later
        // connection.
        if (_pendingQuotes.Count == 0 || _conns.Count == 0) { _pendingQuotes.Clear(); return; }
        // Each moved symbol's item text is built once and shared by every connection.
        var full = _pendingQuotes.Select(i => (Symbol: Market.Symbols[i].Name, Frame: QFrameItem(i))).ToList();
        _pendingQuotes.Clear();
        string Wrap(IEnumerable<(string Symbol, string Frame)> items) =>
            "{\"t\":\"q\",\"q\":[" + string.Join(',', items.Select(x => x.Frame)) + "]}";
        var allFrame = Wrap(full);
        foreach (var c in _conns)
            c.Push(c.Subs is null ? allFrame : Wrap(full.Where(x => c.Subs.Contains(x.Symbol))));
    }

    private string QFrameItem(int i) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{{\"s\":\"{Market.Symbols[i].Name}\",\"b\":{Market.BidPrice(i)},\"a\":{Market.AskPrice(i)},\"ts\":{NowMs}}}");

    public void PushStateOnce()
    {
        lock (_gate)
        {
            foreach (var c in _conns)
            {
                var a = c.Account;
                // An account with positions is resent on every push because its profit follows
                // prices. An account without positions is sent only when something marked it
                // dirty.
                if (a.Positions.Count == 0 && !a.Dirty) continue;
                var state = StateOf(a);
                c.Push(JsonSerializer.Serialize(new { t = "state", account = state.Account, positions = state.Positions, orders = state.Orders }, ProtocolJson.Options));
            }
            // Flags are cleared for every account, including accounts with no open stream.
            foreach (var a in _accounts.Values)
                a.Dirty = false;
        }
    }

    private void CheckPendingLocked()
    {
        foreach (var a in _accounts.Values)
            foreach (var o in a.Orders.ToArray())
            {
                // Orders expire once their expiry time is at or before now, and an expired order
                // is removed before any trigger test.
                if (o.Expiry is { } e && e <= NowMs) { a.Orders.Remove(o); a.Dirty = true; Emit(a, new { t = "ev", accountId = a.Id, kind = "order_expired", order = OrdView(o) }); continue; }
                var idx = Market.IndexOf(o.Symbol);
                var bid = Market.Bid(idx);
                var ask = Market.Ask(idx);
                // Limits trigger when price reaches the level from the favourable side, and stops
                // when it breaks through. For example, a buy_limit at 108000 fills once the ask is
                // 108000 or lower.
                var trigger = o.Type switch
                {
                    "buy_limit" => ask <= o.Price,
                    "sell_limit" => bid >= o.Price,
                    "buy_stop" => ask >= o.Price,
                    "sell_stop" => bid <= o.Price,
                    _ => false
                };
                if (trigger)
                {
                    a.Orders.Remove(o);
                    var side = o.Type.StartsWith("buy", StringComparison.Ordinal) ? "buy" : "sell";
                    // The fill is at the current ask or bid, not at the order price. OpenLocked
                    // emits "opened" before the "order_triggered" event below.
                    var pos = OpenLocked(a, o.Symbol, side, o.Volume, side == "buy" ? ask : bid, NowMs, o.Comment, o.Sl, o.Tp);
                    Emit(a, new { t = "ev", accountId = a.Id, kind = "order_triggered", order = OrdView(o), position = PosView(a, pos) });
                }
            }
    }

    private void Emit(FakeAccount a, object ev)
    {
        // Serialized once and pushed only to streams bound to this exact account object.
        var frame = JsonSerializer.Serialize(ev, ProtocolJson.Options);
        foreach (var c in _conns)
            if (ReferenceEquals(c.Account, a)) c.Push(frame);
    }

    private AccountStateDto StateOf(FakeAccount a) => new(
        Snapshot(a),
        a.Positions.Select(p => PosView(a, p)).ToArray(),
        a.Orders.Select(OrdView).ToArray());

    private AccountSnapshotDto Snapshot(FakeAccount a)
    {
        // Profit is rounded per position and then summed. Margin is priced at each position's open
        // price.
        var profit = a.Positions.Sum(p => Math.Round(ProfitOf(p), 2));
        var margin = Math.Round(a.Positions.Sum(p => MarginUsd(Market.IndexOf(p.Symbol), p.Volume, p.OpenPrice, a)), 2);
        var equity = a.Balance + profit;
        // Margin level is equity over margin as a percentage, and null with no margin. For
        // example, equity 10200 and margin 400 give 2550.
        return new AccountSnapshotDto(a.Login, a.Name, "demo", true, "USD", "USD", a.Leverage, "active",
            a.Balance, 0m, equity, margin, equity - margin, profit, margin == 0 ? null : Math.Round(equity / margin * 100, 2),
            a.Positions.Count, a.Orders.Count, false);
    }

    private decimal FreeMargin(FakeAccount a) => Snapshot(a).FreeMargin;

    private decimal ProfitOf(FakePosition p)
    {
        var i = Market.IndexOf(p.Symbol);
        var close = p.Side == "buy" ? Market.Bid(i) : Market.Ask(i);
        return ProfitUsd(i, p.Side, p.Volume, p.OpenPrice, close);
    }

    // ----- money ----------------------------------------------------------

    /// <summary>Profit in <b>USD</b>, whatever the instrument quotes in: a EURJPY P&amp;L
    /// is yen and would otherwise be counted as dollars. A synthetic that settles in
    /// another currency is converted the same way a conversion symbol would be.</summary>
    private decimal ProfitUsd(int i, string side, long vol, long open, long close)
    {
        var s = Market.Symbols[i];
        var diff = side == "buy" ? close - open : open - close;
        // The point difference is turned into a price difference, then multiplied by contract size
        // and lots. For example, 214 points on a 5-digit symbol with contract size 100000 at 0.5
        // lots gives 214/100000 × 100000 × 0.5 = 107 in the quote currency.
        var inQuote = (decimal)diff / Pow(s.Digits) * s.ContractSize * (vol / 10000m);
        return ToUsd(i, inQuote);
    }

    /// <summary>Initial margin in <b>USD</b>.</summary>
    private decimal MarginUsd(int i, long vol, long price, FakeAccount a)
    {
        var s = Market.Symbols[i];
        // The lower of the account and symbol leverage applies. For example, an account at 500 on
        // a symbol capped at 100 uses 100.
        var lev = Math.Min(a.Leverage, s.MaxLeverage);
        var inQuote = s.ContractSize * (vol / 10000m) * price / Pow(s.Digits);
        // For a USD-based symbol the notional is already in dollars. Otherwise it is valued at the
        // price and converted.
        var inUsd = s.Base == "USD" ? s.ContractSize * (vol / 10000m) : ToUsd(i, inQuote);
        return inUsd / lev;
    }

    /// <summary>Convert an amount denominated in the symbol's quote currency into USD
    /// through a converting symbol's mid (EURJPY → divide by USDJPY).</summary>
    private decimal ToUsd(int i, decimal amountQuote)
    {
        var quote = Market.Symbols[i].Quote;
        if (quote == "USD") return amountQuote;
        var direct = Market.IndexOf(quote + "USD");
        if (direct >= 0) return amountQuote * Market.Mid(direct) / Pow(Market.Symbols[direct].Digits);
        var inverse = Market.IndexOf("USD" + quote);
        // For example, 15000 yen with a USDJPY mid of 150000 at 3 digits gives 15000 / 150 = 100.
        if (inverse >= 0) return amountQuote / (Market.Mid(inverse) / Pow(Market.Symbols[inverse].Digits));
        // No converting symbol for GBP: use a fixed rate.
        if (quote == "GBP") return amountQuote * 1.29m;
        return amountQuote; // unknown cross: fall back to 1:1 rather than throw
    }

    /// <summary>
    /// 10 to the given power as a decimal. Zero digits gives 1.
    /// </summary>
    private static decimal Pow(int digits)
    {
        var p = 1m;
        for (var i = 0; i < digits; i++) p *= 10m;
        return p;
    }

    // ----- DTO views ------------------------------------------------------

    private SymbolDto SymbolView(FakeSymbol s) => new(s.Name, s.Description, s.Category, s.Digits, s.ContractSize,
        s.MinLot, s.MaxLot, s.LotStep, s.StopsLevelPoints, 0, s.SpreadPoints, true, s.Base, s.Quote);

    private QuoteDto QuoteView(int i) => new(Market.Symbols[i].Name, Market.BidPrice(i), Market.AskPrice(i), NowMs);

    private PositionDto PosView(FakeAccount a, FakePosition p)
    {
        var idx = Market.IndexOf(p.Symbol);
        static decimal? L(FakeMarket m, int i, long? v) => v is { } x ? m.ToPrice(x, i) : null;
        return new PositionDto(p.Id, p.Symbol, p.Side, Lots(p.Volume), Market.ToPrice(p.OpenPrice, idx), p.OpenTime,
            L(Market, idx, p.Sl), L(Market, idx, p.Tp),
            Market.ToPrice(p.Side == "buy" ? Market.Bid(idx) : Market.Ask(idx), idx),
            Math.Round(ProfitOf(p), 2), 0m, 0m, p.Comment);
    }

    private PendingOrderDto OrdView(FakeOrder o)
    {
        var idx = Market.IndexOf(o.Symbol);
        static decimal? L(FakeMarket m, int i, long? v) => v is { } x ? m.ToPrice(x, i) : null;
        return new PendingOrderDto(o.Id, o.Symbol, o.Type, Lots(o.Volume), Market.ToPrice(o.Price, idx),
            L(Market, idx, o.Sl), L(Market, idx, o.Tp), o.Expiry, o.CreatedAt, o.Comment);
    }

    /// <summary>
    /// Scaled volume back to lots. For example, 5000 becomes 0.5.
    /// </summary>
    private static decimal Lots(long vol) => FakeMarket.Norm(vol / 10000m);

    private static long ParseLots(string s)
    {
        try { return Units.Volume.ParseLots(s); }
        catch (Exception e) when (e is Units.UnitsRangeException or OverflowException) { throw new FakeApiError(400, "bad_volume", "invalid value " + s); }
    }

    private static long ParsePrice(string s, int digits)
    {
        // The same mapping as ParseLots, but with the "bad_price" code.
        try { return Units.Scaled.Parse(s, digits); }
        catch (Exception e) when (e is Units.UnitsRangeException or OverflowException) { throw new FakeApiError(400, "bad_price", "invalid value " + s); }
    }

    /// <summary>
    /// Keys and values are unescaped. A key with no "=" maps to an empty string, and empty segments
    /// are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string q) =>
        q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");

    // ----- lifecycle ------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // The timers are disposed before the streams are dropped, so no new scheduled tick or
        // state push is started after disposal.
        if (_quoteTimer is not null) await _quoteTimer.DisposeAsync().ConfigureAwait(false);
        if (_stateTimer is not null) await _stateTimer.DisposeAsync().ConfigureAwait(false);
        DropStreams();
    }
}
