using System.Net;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.History;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.FakeServer;
using Xunit;
using static Zalnolin.Terminal.Core.Connection.ApiErrorCode;

namespace Zalnolin.Terminal.Tests;

/// <summary>Orders, REST and the fake's error answers: the branches the trading jobs rest on.</summary>
public sealed class OrderServiceTests
{
    /// <summary>The sample account on a fake whose prices stand still.</summary>
    private static async Task<(TerminalSession Session, FakeTradingServer Fake, SymbolInfo Eur, long PositionId)> SignIn(
        FakeServerOptions? options = null, int timeoutMs = 100_000)
    {
        var fake = new FakeTradingServer(null, (options ?? new()) with { AutoTimers = false });
        fake.SeedSamplePositions();
        var http = new HttpClient(fake.Handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        var session = new TerminalSession(new TerminalRestClient(http, FakeTradingServer.BaseUri, TimeSpan.FromMilliseconds(10)),
            fake.Connector);
        await session.LoginAsync("800017", "sample");
        Assert.True(session.Catalog.TryGet("EURUSD", out var eur));
        return (session, fake, eur, fake.PositionsOf().Single(p => p.Symbol == "EURUSD").Id);
    }

    private static OrderTicket Buy(SymbolInfo s, long? expected = null) =>
        new(s, OrderKind.Market, OrderSide.Buy, 1000, ExpectedPricePoints: expected);

    [Fact]
    public async Task FakeRoutesAnswerWithTheCodesTheAppReads()
    {
        var (session, fake, _, id) = await SignIn();
        var rest = session.Rest;
        var token = rest.Token;
        async Task Refused(int status, ApiErrorCode code, Func<Task> call)
        {
            var e = await Assert.ThrowsAsync<ApiException>(call);
            Assert.Equal((status, code), (e.Status, e.Code));
        }
        await Refused(401, BadCredentials, () => rest.LoginAsync(new("800017", "no")));
        rest.Token = "fake.800017.99";
        await Refused(401, Unauthorized, () => rest.GetAccountAsync());
        rest.Token = token;

        await Refused(404, UnknownSymbol, () => rest.GetCandlesAsync("NOPE", Timeframe.H1, 10));
        await Refused(400, BadTimeframe, () => rest.GetCandlesAsync("EURUSD", (Timeframe)99, 10));
        await Refused(400, BadRequest, () => rest.GetDealsAsync(0, long.MaxValue, 501, null));
        await Refused(404, UnknownSymbol, () => rest.PlaceOrderAsync(new("NOPE", "buy", "market", "0.1")));
        await Refused(400, BadVolume, () => rest.PlaceOrderAsync(new("EURUSD", "buy", "market", "0.015")));
        await Refused(400, BadSide, () => rest.PlaceOrderAsync(new("EURUSD", null, "market", "0.1")));
        await Refused(400, BadPrice, () => rest.PlaceOrderAsync(new("EURUSD", null, "buy_limit", "0.1")));
        await Refused(400, BadStops, () => rest.PlaceOrderAsync(new("EURUSD", "buy", "market", "0.1", Sl: "9.0")));
        await Refused(404, PositionNotFound, () => rest.ModifyPositionAsync(1, new(null, null)));
        await Refused(400, BadVolume, () => rest.ClosePositionAsync(id, new("0.6")));
        Assert.Equal(5, fake.PositionsOf().Count + fake.OrdersOf().Count);          // nothing was touched
    }

    [Fact]
    public async Task RefusalsAreWordedForTheUser()
    {
        Assert.Equal("Volume not accepted: too small.", OrderService.Explain(new(400, "bad_volume", "too small")));
        Assert.Equal("Refused by the server.", OrderService.Explain(new(400, "something_new", "")));

        var (session, _, eur, id) = await SignIn(new() { InstantExecution = true });
        var stops = await session.Orders.ModifyPositionAsync(eur, id, session.Quotes.Get(eur.Index).Bid - 5, null);
        Assert.Equal((TradeOutcomeKind.Rejected, "Stop loss or take profit not accepted: stop loss or take profit too close (min 20 points)."),
            (stops.Kind, stops.Message));
        Assert.Contains(session.Journal.Snapshot(), e => e.Message.EndsWith("rejected (bad_stops: stop loss or take profit too close (min 20 points))"));

        Assert.Equal("This symbol trades at the price you ask for. Open the order window and try again.",
            (await session.Orders.PlaceAsync(Buy(eur))).Message);
        var ask = session.Quotes.Get(eur.Index).Ask;
        var moved = await session.Orders.PlaceAsync(Buy(eur, ask - 100));
        Assert.Equal((OrderOutcomeKind.Rejected, 409, "The price changed. Check the new price and send again if you still want to."),
            (moved.Kind, moved.Error!.Status, moved.Message));
        Assert.Equal(OrderOutcomeKind.Filled, (await session.Orders.PlaceAsync(Buy(eur, ask))).Kind);
    }

    [Fact]
    public async Task NoSecondRequestOnATargetWhileTheFirstIsOut()
    {
        var (session, fake, eur, id) = await SignIn();
        Assert.True(session.Catalog.TryGet("USDJPY", out var jpy));
        fake.ResponseDelay = TimeSpan.FromMilliseconds(300);
        var first = session.Orders.ModifyPositionAsync(eur, id, null, null);
        var other = session.Orders.ModifyPositionAsync(jpy, fake.PositionsOf().Single(p => p.Symbol == "USDJPY").Id, null, null);
        var second = await session.Orders.ClosePositionAsync(eur, id, null);
        Assert.Equal((TradeOutcomeKind.Ignored, "Still waiting for the answer to the last request on this ticket."),
            (second.Kind, second.Message));
        Assert.Equal((TradeOutcomeKind.Done, TradeOutcomeKind.Done), ((await first).Kind, (await other).Kind));
        Assert.Equal((2, 2), (fake.TradeRequestsReceived, session.Orders.Sent));
        fake.ResponseDelay = TimeSpan.Zero;
        Assert.Equal(TradeOutcomeKind.Done, (await session.Orders.ClosePositionAsync(eur, id, null)).Kind);   // released
    }

    [Fact]
    public async Task AnUnconfirmedRequestIsReportedUnknownAndNeverSentAgain()
    {
        var (session, fake, eur, id) = await SignIn(timeoutMs: 1000);
        fake.RejectNextOrder("outcome_unknown");
        var modify = await session.Orders.ModifyPositionAsync(eur, id, null, null);
        Assert.Equal(TradeOutcomeKind.Unknown, modify.Kind);
        Assert.StartsWith("The server could not confirm it. It was sent once and not sent again.", modify.Message);
        Assert.Contains(session.Journal.Snapshot(), e => e.Message.EndsWith("checking positions, not resending"));

        fake.ResponseDelay = TimeSpan.FromSeconds(5);
        var before = fake.PositionsOf().Count;
        var placed = await session.Orders.PlaceAsync(Buy(eur));
        Assert.Equal(OrderOutcomeKind.Unknown, placed.Kind);
        Assert.StartsWith("No answer from the server in time. It was sent once", placed.Message);
        // The server did open it: sending it again would have opened a second one.
        Assert.Equal((before + 1, 1, 2), (fake.PositionsOf().Count, fake.OrdersReceived, fake.TradeRequestsReceived));
        Assert.Contains(session.Journal.Snapshot(), e => e.Message.StartsWith("could not reload positions"));
    }

    [Fact]
    public async Task ClosingASymbolSaysPlainlyWhenTheServerHasNoSuchRoute()
    {
        var (session, fake, eur, _) = await SignIn(new() { CloseSymbolRoute = false });
        var off = await session.Orders.CloseSymbolAsync(eur);
        Assert.Equal((TradeOutcomeKind.Rejected, 404, "This server cannot close a symbol in one step yet. Nothing was closed."),
            (off.Kind, off.Error!.Status, off.Message));
        Assert.Contains(fake.PositionsOf(), p => p.Symbol == "EURUSD");

        (session, _, _, _) = await SignIn();
        var unknown = await session.Orders.CloseSymbolAsync(CoreRulesTests.Eur with { Name = "NOPE" });
        Assert.Equal((TradeOutcomeKind.Rejected, "Refused by the server: unknown symbol."), (unknown.Kind, unknown.Message));
    }

    [Fact]
    public async Task AnOutdatedTerminalSendsNoNewOrderButStillCloses()
    {
        var current = new Version(0, 1, 0);     // an unreadable floor, or the same release, gives no banner
        Assert.Null(ClientVersion.TooOld("garbage", current) ?? ClientVersion.TooOld("v0.1.0-rc1", current));
        Assert.StartsWith("This terminal (version 0.1.0) is older than the server accepts (0.2.0).", ClientVersion.TooOld("0.2", current));
        var (session, fake, eur, id) = await SignIn(new() { MinClientVersion = "999.0" });
        var placed = await session.Orders.PlaceAsync(Buy(eur));
        Assert.Equal((OrderOutcomeKind.Rejected, session.Orders.Blocked, 0, 0),
            (placed.Kind, placed.Message, fake.OrdersReceived, session.Orders.Sent));
        Assert.Equal(TradeOutcomeKind.Done, (await session.Orders.ClosePositionAsync(eur, id, 2500)).Kind);
        Assert.Equal(2500, fake.PositionsOf().Single(p => p.Id == id).Volume);
    }

    [Fact]
    public async Task HistoryStopsAtTheCapAndSaysSo()
    {
        var (session, fake, _, _) = await SignIn();
        fake.SeedManyDeals(1200);
        var data = await new HistoryLoader(session.Rest) { MaxRows = 1000 }.LoadAsync(0, long.MaxValue);
        Assert.Equal((1000, true, 3), (data.Deals.Count, data.Truncated, fake.HistoryRequests));
        Assert.Equal(data.Deals.OrderByDescending(d => d.Id), data.Deals);
    }

    /// <summary>Answers every request the same way, counting them.</summary>
    internal sealed class Canned(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        public Uri? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            Last = request.RequestUri;
            return Task.FromResult(answer());
        }
    }

    internal static HttpClient Answering(HttpStatusCode status, string body = "") =>
        new(new Canned(() => new(status) { Content = new StringContent(body) }));

    [Fact]
    public async Task RestRetriesReadsOnceAndTradesNever()
    {
        var down = new Canned(() => throw new HttpRequestException("refused"));
        var rest = new TerminalRestClient(new HttpClient(down), FakeTradingServer.BaseUri, TimeSpan.FromMilliseconds(5));
        Assert.False((await Assert.ThrowsAsync<TransportException>(() => rest.GetAccountAsync())).IsTimeout);
        Assert.Equal(2, down.Calls);
        await Assert.ThrowsAsync<TransportException>(() => rest.CancelOrderAsync(1));
        Assert.Equal(3, down.Calls);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rest.GetAccountAsync(new CancellationToken(true)));

        var e = await Assert.ThrowsAsync<ApiException>(() =>
            new TerminalRestClient(Answering(HttpStatusCode.BadGateway, "<html>"), FakeTradingServer.BaseUri).GetMetaAsync());
        Assert.Equal((502, Other, "Bad Gateway"), (e.Status, e.Code, e.ServerMessage));
        await Assert.ThrowsAsync<TransportException>(() => new TerminalRestClient(Answering(HttpStatusCode.OK, "null"),
            FakeTradingServer.BaseUri).PlaceOrderAsync(new("EURUSD", "buy", "market", "0.1")));
    }
}
