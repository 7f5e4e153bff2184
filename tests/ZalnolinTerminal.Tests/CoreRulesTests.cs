/*
 * Exercises the Core rules one area per test: scaled-integer arithmetic and parsing, trade-ticket
 * checks and request building, the quote table and quote-frame parser, the server list with its
 * cache, fetch and ping, history math, CSV writing, price alerts, and the journal and account
 * store. The shared Eur symbol feeds the trade, ticket and alert tests, and the Server and
 * ServerFile helpers build server-list JSON text. The HTTP tests use the canned handlers of
 * OrderServiceTests, and the cache test writes into a temporary folder.
 */
using Zalnolin.Terminal.Core.Alerts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.History;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.State;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;
using Xunit;
using static System.Net.HttpStatusCode;

namespace Zalnolin.Terminal.Tests;

/// <summary>The Core's rules as their comments state them, one test per rule area.</summary>
public sealed class CoreRulesTests
{
    // EURUSD as the sample server lists it: 5 digits, 0.01..100 lots in 0.01 steps, stops 20 points.
    internal static readonly SymbolInfo Eur = new(0, "EURUSD", "", "forex", 5, 100000m, 100, 1_000_000, 100, 20, 0, 12,
        true, "EUR", "USD");

    [Fact]
    public void ScaledIntegersRoundOnceAsToldAndRefuseWhatTheyCannotRead()
    {
        // -7 / 2 = -3.5 in each mode, as DivRound's comment lists them; 7 / -2 is handled as -7 / 2.
        Rounding[] modes = [Rounding.Down, Rounding.Up, Rounding.Floor, Rounding.Ceil, Rounding.HalfUp, Rounding.HalfEven];
        // Down rounds toward zero (−3), Up away from zero (−4), Floor down (−4) and Ceil up (−3);
        // at the half, HalfUp goes away from zero and HalfEven to the even −4.
        Assert.Equal([-3L, -4, -4, -3, -4, -4], modes.Select(m => Scaled.DivRound(-7, 2, m)));
        // The default mode gives −4 for −3.5 and 2 for 2.5, which rules out Down, Up, Ceil and
        // HalfUp as the default.
        Assert.Equal((-4L, 2L), (Scaled.DivRound(7, -2), Scaled.DivRound(5, 2)));

        // Surrounding spaces are trimmed; extra decimals are accepted only when a rounding mode is
        // given, so 1.23456 at two decimals becomes 123.
        Assert.Equal((120L, 123L), (Scaled.Parse(" 1.2 ", 2), Scaled.Parse("1.23456", 2, Rounding.HalfEven)));
        // −0.5 at zero decimals gives 0 under HalfEven and −1 under Floor.
        Assert.Equal((0L, -1L), (Scaled.Parse("-0.5", 0, Rounding.HalfEven), Scaled.Parse("-0.5", 0, Rounding.Floor)));
        // A bare leading or trailing dot, an exponent, and more decimals than the scale without a
        // mode all throw.
        Assert.All(new[] { ".5", "5.", "1e5", "1.234" }, bad => Assert.Throws<UnitsRangeException>(() => Scaled.Parse(bad, 2)));
        Assert.Equal("-0.05", Scaled.Format(-5, 2));
        // At scale 2, HalfEven rounds the decimal 1.005 (100.5 units) to the even 100.
        Assert.Equal((15L, 125L, 100L), (Scaled.From(1.5e-7, 8), Scaled.From(1.25m, 2), Scaled.From(1.005m, 2, Rounding.HalfEven)));
        // The double sum 0.1 + 0.2 is not exactly 0.3, so it is refused at two decimals.
        Assert.Throws<UnitsRangeException>(() => Scaled.From(0.1 + 0.2, 2));
        // Lots have four implied decimals and show at least two, trimming trailing zeros: 1250 is
        // 0.125.
        Assert.Equal(["2.00", "2.50", "0.125", "0.1234"], new long[] { 20000, 25000, 1250, 1234 }.Select(Volume.FormatLots));
        // By default 1230 rounds down to the step 1000; with Up it becomes 2000.
        Assert.Equal((1000L, 2000L), (Volume.RoundToStep(1230, 1000), Volume.RoundToStep(1230, 1000, Rounding.Up)));
    }

    [Fact]
    public void TicketChecksPointAtTheFieldWithTheLimitInWords()
    {
        // With an open volume the close check runs; volumes are in ten-thousandths of a lot, so
        // 1000 is 0.10.
        string? Vol(long v, long? open = null) =>
            (open is { } o ? TradeRules.CheckCloseVolume(Eur, v, o) : TradeRules.CheckVolume(Eur, v))?.Message;
        // 50 is 0.005, below the minimum; 1 000 100 is 100.01, above the maximum; 150 is 0.015,
        // off the 0.01 step.
        Assert.Equal(["Enter a volume.", "The smallest volume is 0.01.", "The largest volume is 100.00.", "Use steps of 0.01."],
            new long[] { 0, 50, 1_000_100, 150 }.Select(v => Vol(v)));
        // A full close may be off the step grid, a partial one may not.
        Assert.Equal([null, "Use steps of 0.01.", "The position is 0.10 lots."], new[] { Vol(150, 150), Vol(150, 1000), Vol(2000, 1000) });

        // Bid 1.08500, ask 1.08512, 20 points: buys measure from the ask, sells from the bid.
        string? Pending(OrderKind k, long p) => TradeRules.CheckPendingPrice(Eur, k, p, 108500, 108512)?.Message;
        // Buy limits measure from the ask: 108512 − 20 points = 108492 is the highest allowed.
        Assert.Null(Pending(OrderKind.BuyLimit, 108492));
        Assert.Equal("Buy limit price must be at or below 1.08492.", Pending(OrderKind.BuyLimit, 108493));
        // Sell limits measure from the bid: 108500 + 20 = 108520 is the lowest allowed.
        Assert.Equal("Sell limit price must be at or above 1.08520.", Pending(OrderKind.SellLimit, 108519));

        // Stops are checked against a reference price of 108500 on both sides, 20 points away.
        string[] Stops(OrderSide side, long sl, long tp) => [.. TradeRules.CheckStops(Eur, side, 108500, sl, tp).Select(e => e.Message)];
        Assert.Equal(["Stop loss must be at or below 1.08480.", "Take profit must be at or above 1.08520."], Stops(OrderSide.Buy, 108481, 108519));
        Assert.Equal(["Stop loss must be at or above 1.08520.", "Take profit must be at or below 1.08480."], Stops(OrderSide.Sell, 108519, 108481));
        // A level that is not positive is reported alone, with no distance check against it.
        Assert.Equal(["Enter a price, or leave it empty."], Stops(OrderSide.Buy, 0, 108501));

        // Every order kind survives the round trip through its wire name.
        Assert.All(Enum.GetValues<OrderKind>(), k => Assert.Equal(k, TradeRules.ParseWire(TradeRules.Wire(k))));
        // Blank is no level for a price but no volume at all; what the units cannot read is refused.
        Assert.True(TradeRules.TryParsePrice(" ", 5, out var none) && none is null && !TradeRules.TryParseLots(" ", out _));
        // Seven decimals are more than the five digits allow, and 0.00001 lots is finer than the
        // lot unit.
        Assert.False(TradeRules.TryParsePrice("1.0850001", 5, out _) || TradeRules.TryParseLots("0.00001", out _));
    }

    [Fact]
    public void TicketSendsOnlyTheFieldsItsKindUses()
    {
        // A market ticket sends side, lots with four decimals, stops, and the expected price with
        // its deviation, but no price, comment or expiry.
        var market = new OrderTicket(Eur, OrderKind.Market, OrderSide.Buy, 1000, 109000, 108000, Comment: "", Expiry: 5,
            ExpectedPricePoints: 108512, MaxDeviationPoints: 30).ToRequest("id1");
        Assert.Equal(("buy", "market", "0.1000", "1.08000"), (market.Side, market.Type, market.Lots, market.Sl));
        Assert.Equal(("1.08512", "30", "id1"), (market.ExpectedPrice, market.MaxDeviationPoints, market.ClientOrderId));
        Assert.Null(market.Price ?? market.Comment ?? (object?)market.Expiry);

        // A pending ticket drops the side and the deviation fields, and keeps its price and
        // expiry.
        var limit = new OrderTicket(Eur, OrderKind.SellLimit, OrderSide.Buy, 1000, 109000, Expiry: 5,
            ExpectedPricePoints: 108512, MaxDeviationPoints: 30).ToRequest("id2");
        Assert.Equal(((string?)null, "sell_limit", "1.09000", 5L), (limit.Side, limit.Type, limit.Price, limit.Expiry));
        Assert.Null(limit.ExpectedPrice ?? limit.MaxDeviationPoints);

        // A market ticket without a side cannot become a request.
        Assert.Throws<ArgumentException>(() => new OrderTicket(Eur, OrderKind.Market, null, 1000).ToRequest("x"));
        Assert.Equal("sell limit 0.10 EURUSD at 1.09000", new OrderTicket(Eur, OrderKind.SellLimit, null, 1000, 109000).Describe());
    }

    [Fact]
    public void QuoteTableMergesReplacesAndDrainsInParts()
    {
        var t = new QuoteTable(4);
        t.Update(1, 10, 12, 5);
        t.Update(3, 30, 32, 5);
        t.Update(1, 11, 13, 6);     // still one dirty row, latest values
        t.Update(9, 1, 1, 1);       // out of range: ignored
        var into = new QuoteSlot[1];
        // Two rows are dirty; a one-slot buffer drains only row 1 with its latest values, leaving
        // one dirty.
        Assert.Equal((2, 1, new QuoteSlot(1, 11, 13, 6, true), 1), (t.DirtyCount, t.Drain(into), into[0], t.DirtyCount));
        var all = new QuoteSlot[4];
        // The remaining row 3 drains next, and a further drain returns nothing.
        Assert.Equal((1, 3, 0), (t.Drain(all), all[0].Index, t.Drain(all)));

        // Row 8 is outside the four rows; the replace raises the epoch to 1.
        t.ReplaceAll([new QuoteSlot(2, 20, 22, 7, true), new QuoteSlot(8, 1, 1, 1, true)]);
        Assert.Equal((1, new QuoteSlot(1, 0, 0, 0, false)), (t.Epoch, t.Get(1)));   // absent from the snapshot
        Assert.Equal(4, t.Drain(all));                                                  // every row re-marked
        Assert.Equal(new QuoteSlot(2, 20, 22, 7, true), all[2]);
    }

    [Fact]
    public void QuoteFramesApplyOnlyKnownLosslessRows()
    {
        SymbolDto Dto(string name, int digits) => new(name, "", "", digits, 1, 0.01m, 1, 0.01m, 0, 0, 0, true, "", "");
        var catalog = new SymbolCatalog([Dto("EURUSD", 5), Dto("USDJPY", 3), Dto("GBPUSD", 5)]);
        var table = new QuoteTable(catalog.Count);
        // The GBPUSD row is set first, so the frame must leave it unchanged.
        table.Update(2, 129000, 129014, 1);
        // EURUSD is valid; NOPE is unknown; the string bid and the four-decimal bid of USDJPY are
        // refused; an unknown nested field on the last USDJPY row does not stop it.
        var frame = """
            {"t":"q","q":[{"s":"EURUSD","b":1.085,"a":1.08512,"ts":7},{"s":"NOPE","b":1,"a":1},
            {"s":"USDJPY","b":"150.1","a":150.2},{"s":"USDJPY","b":150.1234,"a":150.2},
            {"x":{"y":[1]},"s":"USDJPY","b":150.1,"a":150.114}],"n":[1]}
            """u8;
        Assert.True(QuoteFrameParser.IsQuoteFrame(frame) && !QuoteFrameParser.IsQuoteFrame("""{"t":"quotes"}"""u8));
        // The counts 2 and 3 match the two rows applied and the three refused.
        Assert.Equal(new QuoteFrameParser.Result(2, 3), QuoteFrameParser.Apply(frame, catalog, table));
        // The USDJPY row has no ts, so its time is 0.
        Assert.Equal([new QuoteSlot(0, 108500, 108512, 7, true), new QuoteSlot(1, 150100, 150114, 0, true),
            new QuoteSlot(2, 129000, 129014, 1, true)], Enumerable.Range(0, 3).Select(table.Get));
    }

    /// <summary>
    /// The version defaults to 1 and the servers are joined into the array as given.
    /// </summary>
    private static string ServerFile(string servers, int version = 1) => $$"""{"version":{{version}},"servers":[{{servers}}]}""";
    private static string Server(string name, string doors = """{"name":"Main","address":"https://a.example/"}""",
        string extra = "") => $$"""{"name":"{{name}}","detail":" Live ","access":[{{doors}}]{{extra}}}""";

    [Fact]
    public void ServerListIsTakenWholeOrNotAtAll()
    {
        // Names and details are trimmed, and the optional website is kept.
        var ok = ServerDirectory.Parse(ServerFile(Server(" Tide ", extra: ""","website":"https://w.example/" """) + "," + Server("Ebb")))!;
        Assert.Equal(("Tide", "Live", "https://w.example/", 2), (ok[0].Name, ok[0].Detail, ok[0].Website!.AbsoluteUri, ok.Count));
        // A list is rejected as a whole for: version 2, 21 servers, names differing only in case,
        // an http access point, access-point names differing only in case, or a control character
        // in a name.
        Assert.All(new[]
        {
            ServerFile(Server("A"), version: 2),
            ServerFile(string.Join(',', Enumerable.Range(0, 21).Select(i => Server("S" + i)))),
            ServerFile(Server("A") + "," + Server("a")),
            ServerFile(Server("A", """{"name":"x","address":"http://a.example/"}""")),
            ServerFile(Server("A", """{"name":"x","address":"https://a.example/"},{"name":"X","address":"https://b.example/"}""")),
            ServerFile(Server("A\\u0007")),
        }, text => Assert.Null(ServerDirectory.Parse(text)));
    }

    [Fact]
    public async Task ServerListIsCachedFetchedAndItsDoorsPinged()
    {
        var root = Path.Combine(TestApp.TempFolder(), "deep");
        var cache = new ServerListCache(root);
        var servers = ServerDirectory.Parse(ServerFile(Server("Tide", extra: ""","portal":"https://p.example/" """)))!;
        // Save reports success even though the folder path ends in an extra level, deep.
        Assert.True(cache.Save(servers));
        var back = Assert.Single(cache.Load());
        Assert.Equal((servers[0].Portal, servers[0].AccessPoints[0]), (back.Portal, back.AccessPoints[0]));
        // A truncated cache file loads as an empty list rather than throwing.
        File.WriteAllText(Path.Combine(root, "servers.json"), "{\"version\":1");
        Assert.Empty(cache.Load());

        var file = new Uri("https://f.example/servers.json");
        Assert.Single((await ServerDirectory.FetchAsync(OrderServiceTests.Answering(OK, ServerFile(Server("Tide"))), file))!);
        // A body one byte over MaxBytes is refused.
        Assert.Null(await ServerDirectory.FetchAsync(OrderServiceTests.Answering(OK, new string(' ', ServerDirectory.MaxBytes + 1)), file));
        var down = new OrderServiceTests.Canned(() => throw new HttpRequestException("down"));
        Assert.Null(await ServerDirectory.PingAsync(new HttpClient(down), new Uri("https://a.example/")));
        // A transport failure gives null after two attempts.
        Assert.Equal(2, down.Calls);
        var notFound = new OrderServiceTests.Canned(() => new(NotFound));    // an answer all the same
        // Any HTTP answer, even 404, counts as reachable.
        Assert.NotNull(await ServerDirectory.PingAsync(new HttpClient(notFound), new Uri("https://a.example/x/")));
        // The ping goes to the v1/meta path at the host root, not under the given path.
        Assert.Equal("https://a.example/v1/meta", notFound.Last!.AbsoluteUri);
        // 503 counts as down, unlike 404.
        Assert.Null(await ServerDirectory.PingAsync(OrderServiceTests.Answering(ServiceUnavailable), new Uri("https://a.example/")));
    }

    [Fact]
    public void HistoryBuildsPositionsFromDealsAndSumsTheRange()
    {
        DealDto Deal(long id, long? pos, string side, string entry, decimal lots, decimal price, long time, decimal profit = 0,
            decimal commission = 0, decimal swap = 0) =>
            new(id, 1, pos, null, "EURUSD", side, entry, lots, price, time, profit, commission, swap, "client", null);
        DealDto[] deals =
        [
            Deal(1, 7, "buy", "in", 4, 9, 100, commission: -2),
            Deal(2, 7, "sell", "out", 1, 10, 200, profit: 5),
            Deal(3, 7, "sell", "out", 3, 14, 300, profit: 15, swap: -1),
            Deal(4, 8, "buy", "out", 1, 20, 300, profit: -3),     // its opening deal lies before the range
            Deal(5, 9, "buy", "in", 1, 20, 400),                  // still open
            Deal(6, null, "buy", "out", 1, 20, 500, profit: 1),   // no position: counted, not listed
        ];
        // Position 7 closes 1 lot at 10 and 3 at 14, so its close price is (10 + 42) / 4 = 13, and
        // its profit is 5 + 15 = 20.
        var ps = HistoryMath.Positions(deals);
        Assert.Equal([8L, 7], ps.Select(p => p.PositionId));   // same close time: higher id first
        Assert.Equal(new ClosedPosition(7, "EURUSD", "buy", 100, 9, 300, 4, 13, -2, -1, 20), ps[1]);
        // Position 8 has no opening deal in the range: its side is the opposite of the closing
        // buy, and its open time is null.
        Assert.Equal(("sell", (long?)null), (ps[0].Side, ps[0].OpenTime));    // the side from the closing deal

        LedgerEntryDto L(string type, decimal amount) => new(1, 1, type, "balance", amount, 0, "USD", "", 0);
        var sum = HistoryMath.Summary(deals, [L("deposit", 100), L("transfer_in", 50), L("withdrawal", -30), L("credit_in", 20),
            L("credit_out", -5), L("adjustment", 3)]);
        // Profit 5 + 15 − 3 + 1 = 18, deposits 100 + 50 = 150, credit 20 − 5 = 15, six deals; the
        // result is 18 − 2 − 1 = 15.
        Assert.Equal((new HistorySummary(18, -2, -1, 150, -30, 15, 3, 6), 15m), (sum, sum.Result));

        static long Ms(int y, int m, int d) => new DateTimeOffset(y, m, d, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var now = Ms(2024, 3, 15) + 13 * 3600_000L;
        // Last week starts at midnight six days before the day of now, so it covers seven whole
        // days; all history starts at 0.
        Assert.Equal([Ms(2024, 3, 9), Ms(2024, 2, 16), 0],
            new[] { HistoryPeriod.LastWeek, HistoryPeriod.LastMonth, HistoryPeriod.AllHistory }.Select(p => HistoryMath.Period(p, now).From));
        Assert.True(HistoryMath.TryCustom("2024.01.02", "2024.01.02", out var from, out var to, out _));
        // A custom range includes the whole last day: it ends one millisecond before the next
        // midnight.
        Assert.Equal((Ms(2024, 1, 2), Ms(2024, 1, 3) - 1), (from, to));
        Assert.False(HistoryMath.TryCustom("2024-01-02", "2024.01.02", out _, out _, out var e1));
        Assert.False(HistoryMath.TryCustom("2024.01.02", "2024.01.01", out _, out _, out var e2));
        Assert.Equal(("Enter the first day as yyyy.mm.dd.", "The last day is before the first day."), (e1, e2));
    }

    [Fact]
    public void CsvQuotesLikeRfc4180AndDefusesFormulas()
    {
        // Fields with a comma, a quote or a newline are quoted with inner quotes doubled, and rows
        // end in CRLF.
        Assert.Equal("a,\"b,c\"\r\n\"say \"\"hi\"\"\",\"x\ny\"\r\n", Csv.Write(["a", "b,c"], [new[] { "say \"hi\"", "x\ny" }]));
        // A leading =, +, @, tab, CR or a minus that does not start a number gets an apostrophe;
        // the result is then quoted if it holds a comma or CR.
        Assert.Equal(["'=SUM(A1)", "'+1", "'@x", "'-x", "-12.50", "-", "\"'=a,b\"", "\"'\rx\"", "'\tx"],
            new[] { "=SUM(A1)", "+1", "@x", "-x", "-12.50", "-", "=a,b", "\rx", "\tx" }.Select(Csv.Cell));
    }

    [Fact]
    public void PriceAlertsFireOnceOnTheirSideUntilSwitchedBackOn()
    {
        var book = new PriceAlertBook();
        var changes = 0;
        book.Changed += () => changes++;
        // A zero price and an unknown condition are refused with a message and do not raise
        // Changed.
        Assert.Null(book.Add(Eur, AlertCondition.BidAtOrAbove, 0, out var e1));
        Assert.Null(book.Add(Eur, (AlertCondition)9, 100, out var e2));
        Assert.Equal(("Enter a price.", "Choose a condition.", 0), (e1, e2, changes));

        var bid = book.Add(Eur, AlertCondition.BidAtOrAbove, 108510, out _)!;
        book.Add(Eur, AlertCondition.AskAtOrBelow, 108500, out _);
        // The bid stays below 108510 and the ask above 108500, so nothing fires.
        Assert.Empty(book.Check("EURUSD", 108509, 108521, 1));
        var fired = Assert.Single(book.Check("EURUSD", 108510, 108522, 2));    // the bid reaches, the ask does not
        Assert.Equal((bid.Id, 2L, 108510L), (fired.Id, fired.TriggeredAt!.Value, fired.TriggeredPrice!.Value));
        Assert.Empty(book.Check("EURUSD", 108600, 108612, 3));                 // fired once only
        // Two adds and one firing raise Changed three times.
        Assert.Equal(3, changes);
        // Enabling the fired alert again lets it fire on the next check.
        book.SetEnabled(bid.Id, true);
        Assert.Single(book.Check("EURUSD", 108600, 108612, 4));

        book.Load([new PriceAlert(3, "EURUSD", AlertCondition.AskAtOrAbove, 1), new PriceAlert(9, "EURUSD", AlertCondition.AskAtOrAbove, 1)]);
        // After loading, new ids continue from the highest loaded id plus one.
        Assert.Equal(10, book.Add(Eur, AlertCondition.AskAtOrAbove, 1, out _)!.Id);
    }

    [Fact]
    public void JournalAndAccountStoreKeepTheirCapsAndVersions()
    {
        var journal = new Journal(capacity: 3);
        for (var i = 1; i <= 5; i++) journal.Add(i, JournalLevel.Info, "t", "m" + i);
        // A capacity of 3 keeps only the newest three entries.
        Assert.Equal([3L, 4, 5], journal.Snapshot().Select(e => e.Seq));

        var acc = new AccountSnapshotDto("", "", "", true, "", "USD", 500, "", 90, 0, 90, 0, 90, 0, null, 0, 0, false);
        var store = new AccountStore();
        // Marking stale before any snapshot does not raise the version.
        store.MarkStale();
        var pos = new PositionDto(1, "EURUSD", "buy", 1, 1, 1, null, null, null, null, 0, 0, "");
        store.Replace(new AccountStateDto(acc, [pos], []), 10);
        store.MarkStale();
        store.MarkStale();                                              // a second mark is no change
        // The replace gives version 1 and the first mark gives 2.
        Assert.Equal((2, true), (store.Version, store.Current!.Stale));
        store.ReplaceAccountOnly(acc, 20);                              // the figures, not the tables
        // Replacing only the account clears the stale flag and keeps the positions.
        Assert.Equal((false, pos), (store.Current!.Stale, store.Current.Positions.Single()));
    }
}
