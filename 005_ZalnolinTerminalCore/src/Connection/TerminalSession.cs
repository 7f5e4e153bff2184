using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;
using Zalnolin.Terminal.Core.Trading;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// One signed-in account on one server: it owns the REST client, the stores the screens read
/// (symbols, quotes, account, journal), the order service and the live stream, and joins them.
/// Before <see cref="LoginAsync"/> the catalog is empty, never null.
/// </summary>
public sealed class TerminalSession(TerminalRestClient client, IStreamConnector connector, TimeProvider? time = null)
    : IAsyncDisposable, ISessionRenewer
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private string _login = "", _password = "";

    public TerminalRestClient Rest { get; } = client;
    public SymbolCatalog Catalog { get; private set; } = new([]);
    public QuoteTable Quotes { get; private set; } = new(0);
    public AccountStore Account { get; } = new();
    public Journal Journal { get; } = new();
    public OrderService Orders => _orders ??= new OrderService(Rest, Account, Journal, _time);
    private OrderService? _orders;

    /// <summary>Null until <see cref="StartStream"/>.</summary>
    public StreamClient? Stream { get; private set; }

    /// <summary>Bid points of each symbol's daily open, by catalog index; 0 = unknown.</summary>
    public long[] DailyOpen { get; private set; } = [];

    /// <summary>Server meta, sign-in, symbols and the quote snapshot, in that order; the account
    /// comes from the sign-in answer.</summary>
    public async Task LoginAsync(string login, string password, CancellationToken ct = default)
    {
        var meta = await Rest.GetMetaAsync(ct).ConfigureAwait(false);
        var reply = await Rest.LoginAsync(new LoginRequest(login, password), ct).ConfigureAwait(false);
        Rest.Token = reply.Token;
        _login = login;
        _password = password;

        Catalog = new SymbolCatalog(await Rest.GetSymbolsAsync(ct).ConfigureAwait(false));
        Quotes = new QuoteTable(Catalog.Count);
        DailyOpen = new long[Catalog.Count];
        var slots = new List<QuoteSlot>();
        foreach (var q in await Rest.GetQuotesAsync(ct).ConfigureAwait(false))
        {
            if (Catalog.TryGet(q.Symbol, out var s)
                && QuoteFrameParser.TryPoints(q.Bid, s.Digits, out var bid)
                && QuoteFrameParser.TryPoints(q.Ask, s.Digits, out var ask))
                slots.Add(new QuoteSlot(s.Index, bid, ask, q.Time, true));
        }
        Quotes.ReplaceAll(slots.ToArray());

        Account.Replace(new AccountStateDto(reply.Account, reply.Positions, reply.Orders), Now());
        Orders.Blocked = ClientVersion.TooOld(meta.MinClientVersion, ClientVersion.Current);
        Journal.Add(Now(), JournalLevel.Info, "session", $"signed in as {login} ({reply.Mode})");
    }

    /// <summary>Each symbol's last daily bar gives its open; a symbol that fails stays unknown.</summary>
    public async Task LoadDailyOpensAsync(CancellationToken ct = default)
    {
        var opens = DailyOpen;
        foreach (var s in Catalog.Symbols)
        {
            try
            {
                var bars = await Rest.GetCandlesAsync(s.Name, Timeframe.D1, 1, ct: ct).ConfigureAwait(false);
                if (bars.Length > 0 && QuoteFrameParser.TryPoints(bars[^1].O, s.Digits, out var open))
                    opens[s.Index] = open;
            }
            catch (Exception e) when (e is ApiException or TransportException) { }
        }
    }

    /// <summary>Starts the live stream with the session's token, renewing it through this session.</summary>
    public void StartStream()
    {
        Stream = new StreamClient(connector, Catalog, Quotes, Account, Journal, _time, new Backoff(Random.Shared));
        Stream.Start(Rest.Token!, renewer: this);
    }

    /// <summary>Signs in again with the stored credentials; null when they are no longer accepted.</summary>
    public async Task<string?> RenewTokenAsync(CancellationToken ct)
    {
        try
        {
            var reply = await Rest.LoginAsync(new LoginRequest(_login, _password), ct).ConfigureAwait(false);
            Rest.Token = reply.Token;
            Account.Replace(new AccountStateDto(reply.Account, reply.Positions, reply.Orders), Now());
            return reply.Token;
        }
        catch (ApiException e) when (e.Code is ApiErrorCode.BadCredentials or ApiErrorCode.Unauthorized)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Stream is not null) await Stream.DisposeAsync().ConfigureAwait(false);
        Rest.Dispose();
    }

    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();
}
