using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.State;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.FakeServer;
using Xunit;
using static Zalnolin.Terminal.Core.Connection.ConnectionStatus;

namespace Zalnolin.Terminal.Tests;

/// <summary>The live stream through the fake server, on a clock the test moves.</summary>
public sealed class StreamClientTests
{
    /// <summary>The sample account signed in; the server's clock runs 5 s ahead of the client's.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public readonly FakeTimeProvider Time = new();
        public readonly FakeTradingServer Fake = new(new FakeTimeProvider(new DateTimeOffset(2000, 1, 1, 0, 0, 5, default)),
            new() { AutoTimers = false });
        public TerminalSession Session = null!;

        public static async Task<Rig> SignIn()
        {
            var rig = new Rig();
            rig.Session = new(new TerminalRestClient(new HttpClient(rig.Fake.Handler), FakeTradingServer.BaseUri),
                rig.Fake.Connector, rig.Time);
            rig.Fake.SeedSamplePositions();
            await rig.Session.LoginAsync("800017", "sample");
            return rig;
        }

        public StreamClient Stream(Backoff? backoff = null) => new(Fake.Connector, Session.Catalog, Session.Quotes,
            Session.Account, Session.Journal, Time, backoff ?? new Backoff(new Random(1)));

        public string[] Log => [.. Session.Journal.Snapshot().Select(e => e.Message)];

        /// <summary>Moves the clock a step at a time (0: leaves it) until done; the loop runs on its own thread.</summary>
        public async Task Until(Func<bool> done, int stepMs = 100)
        {
            for (var i = 0; !done(); i++)
            {
                if (i == 2000) throw new TimeoutException("condition not met");
                Time.Advance(TimeSpan.FromMilliseconds(stepMs));
                await Task.Delay(5);
            }
        }

        public ValueTask DisposeAsync() => Session.DisposeAsync();
    }

    private sealed class HalfCeiling : Random
    {
        public override double NextDouble() => 0;
    }

    private sealed class Renewer(string? token) : ISessionRenewer
    {
        public int Calls;
        public Task<string?> RenewTokenAsync(CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(token);
        }
    }

    [Fact]
    public async Task ReconnectsWithGrowingBackoffAndFlagsTheAccountStaleMeanwhile()
    {
        await using var rig = await Rig.SignIn();
        var stream = rig.Stream(new Backoff(new HalfCeiling(), TimeSpan.FromSeconds(1)));
        var seen = new List<ConnectionStatus>();
        stream.StatusChanged += s => { lock (seen) seen.Add(s); };
        stream.Start(rig.Session.Rest.Token!, rig.Session);
        await rig.Until(() => stream.ServerMode is not null, 0);
        Assert.Equal(("demo", rig.Fake.NowMs), (stream.ServerMode, stream.ServerNowMs));
        string[] Waits() => [.. rig.Log.Where(m => m.StartsWith("reconnecting in"))];

        rig.Fake.RefuseStreams = true;
        rig.Fake.DropStreams();
        await rig.Until(() => stream.Status == Reconnecting, 0);
        Assert.True(rig.Session.Account.Current!.Stale);
        await rig.Until(() => Waits().Length == 4);
        Assert.Equal(["reconnecting in 0.5 s", "reconnecting in 1.0 s", "reconnecting in 2.0 s", "reconnecting in 4.0 s"], Waits());
        Assert.Contains("the server closed the stream", rig.Log);
        Assert.Contains("connection failed: connection refused (fake)", rig.Log);

        rig.Fake.RefuseStreams = false;
        await rig.Until(() => stream.Status == Online);
        rig.Fake.PushStateOnce();
        await rig.Until(() => !rig.Session.Account.Current!.Stale, 0);
        rig.Fake.DropStreams();
        await rig.Until(() => Waits().Length == 5, 0);
        Assert.Equal("reconnecting in 0.5 s", Waits()[^1]);                  // a good connect starts the count over
        await stream.StopAsync();
        Assert.Equal([Connecting, Online, Reconnecting, Online, Reconnecting, Offline], seen);
    }

    [Fact]
    public async Task ASilentServerIsDroppedAPongTimeoutAfterTheUnansweredPing()
    {
        await using var rig = await Rig.SignIn();
        rig.Session.StartStream();                                  // the defaults: ping every 15 s, 10 s to answer
        var stream = rig.Session.Stream!;
        await rig.Until(() => stream.PingMs is not null, 0);
        var online = rig.Time.GetUtcNow();
        Assert.Equal(0, stream.PingMs);
        rig.Fake.IgnorePings = true;
        // The ping at 0 s was answered; the one at 15 s is not, and at 25 s the link counts as dead.
        await rig.Until(() => rig.Time.GetUtcNow() - online >= TimeSpan.FromSeconds(24.8));
        await Task.Delay(100);
        Assert.Equal(Online, stream.Status);
        await rig.Until(() => stream.Status == Reconnecting);
        Assert.InRange((rig.Time.GetUtcNow() - online).TotalSeconds, 25, 26);
        Assert.Contains("no answer to ping within 10 s", rig.Log);
        rig.Fake.IgnorePings = false;
        await rig.Until(() => stream.Status == Online);
    }

    [Fact]
    public async Task ARefusedTokenIsRenewedOncePerRefusalThenTheUserIsSignedOut()
    {
        await using var rig = await Rig.SignIn();
        rig.Session.StartStream();
        var stream = rig.Session.Stream!;
        for (var i = 0; i < 2; i++)                                // each refusal gets its own renewal
        {
            await rig.Until(() => stream.Status == Online, 0);
            var token = rig.Session.Rest.Token;
            rig.Fake.Restart();
            await rig.Until(() => rig.Session.Rest.Token != token && stream.Status == Online);
        }
        rig.Fake.AddAccount("800017", "changed", "Sample Trader", 10000m, 500);   // the password no longer works
        rig.Fake.Restart();
        await rig.Until(() => stream.Status == SignedOut);
        Assert.Equal((true, 3L), (rig.Session.Account.Current!.Stale, stream.Connects));

        // A renewed token the server refuses too ends it after one renewal.
        var renewer = new Renewer("fake.800017.999");
        var again = rig.Stream();
        again.Start("fake.800017.1", renewer);
        await rig.Until(() => again.Status == SignedOut, 0);
        Assert.Equal((1, 0L), (renewer.Calls, again.Connects));
        Assert.Contains("the server refused the session; sign in again", rig.Log);
        await again.StopAsync();
    }

    [Fact]
    public async Task TradingEventsReachTheJournalAndTheSubscribers()
    {
        await using var rig = await Rig.SignIn();
        rig.Session.StartStream();
        var stream = rig.Session.Stream!;
        var kinds = new List<string>();
        stream.TradeEvent += e => { lock (kinds) kinds.Add(e.Kind); };
        await rig.Until(() => stream.Status == Online, 0);
        var eur = rig.Session.Catalog[0];
        rig.Fake.RejectNextOrder("market_closed");
        var buy = new OrderTicket(eur, OrderKind.Market, OrderSide.Buy, 1000);
        await rig.Session.Orders.PlaceAsync(buy);
        var id = (await rig.Session.Orders.PlaceAsync(buy)).Result!.Position!.Id;
        await rig.Session.Orders.ClosePositionAsync(eur, id, null);
        await rig.Until(() => kinds.Count == 3, 0);
        Assert.Equal(["order_rejected", "opened", "closed"], kinds);
        Assert.Contains(rig.Session.Journal.Snapshot(), e => e is { Level: JournalLevel.Warning, Message: "order rejected: market_closed" });
        Assert.Contains(rig.Log, m => m.StartsWith($"position #{id} closed (closed): 0.1 EURUSD at "));
    }

    /// <summary>A WebSocket server on the loopback address, one scripted connection at a time.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Uri Uri;

        public Loopback()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Uri = new Uri($"ws://127.0.0.1:{port}/v1/stream");
        }

        public async Task<(WebSocket Ws, string Query)> AcceptAsync()
        {
            var ctx = await _listener.GetContextAsync();
            return ((await ctx.AcceptWebSocketAsync(null)).WebSocket, ctx.Request.Url!.Query);
        }

        public async Task RefuseAsync()
        {
            var ctx = await _listener.GetContextAsync();
            ctx.Response.StatusCode = 401;
            ctx.Response.Close();
        }

        public void Dispose() => _listener.Abort();
    }

    private static Task Send(WebSocket ws, string text, bool end = true) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, end, default);

    [Fact]
    public async Task AWebSocketCarriesTheTokenWholeFramesAndHowItClosed()
    {
        using var server = new Loopback();
        var connector = new WebSocketStreamConnector(server.Uri);
        var accepting = server.AcceptAsync();
        var conn = await connector.ConnectAsync("a+b c", default);
        var (ws, query) = await accepting;
        Assert.Equal("?token=a%2Bb%20c", query);

        var big = new string('x', 40_000);                          // more than the read buffer, in two parts
        await Send(ws, big[..30_000], false);
        await Send(ws, big[30_000..]);
        Assert.Equal(big, Encoding.UTF8.GetString((await conn.ReceiveAsync(default))!.Value.Span));
        await conn.SendAsync("{\"op\":\"sub_all\"}", default);
        var buffer = new byte[64];
        Assert.Equal(16, (await ws.ReceiveAsync(buffer, default)).Count);
        await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "account disabled", default);
        Assert.Null(await conn.ReceiveAsync(default));
        Assert.Equal(4001, conn.CloseCode);
        await conn.DisposeAsync();

        accepting = server.AcceptAsync();
        conn = await connector.ConnectAsync("t", default);
        await accepting;
        server.Dispose();                                           // no close frame: the link broke
        Assert.Null(await conn.ReceiveAsync(default));
        Assert.Equal(1006, conn.CloseCode);
        await conn.DisposeAsync();
    }

    [Fact]
    public async Task ADisabledAccountIsJournalledAndARefusedHandshakeSignsOut()
    {
        using var server = new Loopback();
        var journal = new Journal();
        var stream = new StreamClient(new WebSocketStreamConnector(server.Uri), new SymbolCatalog([]), new QuoteTable(0),
            new AccountStore(), journal, TimeProvider.System, new Backoff(new Random(1), TimeSpan.FromMilliseconds(20)));
        stream.Start("t");
        var (ws, _) = await server.AcceptAsync();
        await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "account disabled", default);
        await server.RefuseAsync();                                 // 401: the connector's StreamAuthException
        await Sample.Until(() => stream.Status == SignedOut);
        Assert.Contains(journal.Snapshot(), e => e.Message == "the server closed the stream: account disabled");
        await stream.StopAsync();
    }
}
