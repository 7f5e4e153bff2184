using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.History;
using Zalnolin.Terminal.FakeServer;
using Xunit;

namespace Zalnolin.Terminal.Tests;

/// <summary>The sample session end to end: REST over the fake's handler, the stream over its connector.</summary>
public sealed class SessionTests : IAsyncLifetime
{
    private FakeTradingServer _fake = null!;
    private TerminalSession _session = null!;

    public async Task InitializeAsync()
    {
        (_session, _fake) = Sample.Start();
        await _session.LoginAsync("800017", "sample");
        await _session.LoadDailyOpensAsync();
        _session.StartStream();
    }

    public async Task DisposeAsync()
    {
        await _session.DisposeAsync();
        await _fake.DisposeAsync();
    }

    [Fact]
    public async Task SignsInWithSymbolsQuotesAndTheSeededAccount()
    {
        Assert.Equal(26, _session.Catalog.Count);
        Assert.True(_session.Catalog.TryGet("EURUSD", out var eur));
        Assert.True(_session.Quotes.Get(eur.Index).HasQuote);
        Assert.True(_session.DailyOpen[eur.Index] > 0);
        var state = _session.Account.Current!;
        Assert.Equal(10000m, state.Account!.Balance);
        Assert.Equal(["EURUSD", "XAUUSD", "US30", "USDJPY"], state.Positions.Select(p => p.Symbol));
        Assert.Equal("GBPUSD", Assert.Single(state.Orders).Symbol);

        await Sample.Until(() => _session.Stream!.Status == ConnectionStatus.Online);
        var before = _session.Quotes.Get(eur.Index).Bid;
        _fake.SetMid("EURUSD", before + 500);
        await Sample.Until(() => _session.Quotes.Get(eur.Index).Bid != before);
    }

    [Fact]
    public async Task HistoryPagesThroughEveryDeal()
    {
        _fake.SeedManyDeals(1200);
        var data = await new HistoryLoader(_session.Rest).LoadAsync(0, long.MaxValue);
        // 24 seeded trades (one closed in two parts) make 49 deals, the 4 open positions 4 more.
        Assert.Equal(1200 + 49 + 4, data.Deals.Count);
        Assert.Equal(data.Deals.Count, data.Deals.Select(d => d.Id).Distinct().Count());
        Assert.Equal(4, data.Ledger.Count);
        Assert.All(data.Ledger, l => Assert.Equal("balance", l.Bucket));
        Assert.False(data.Truncated);
    }

}

/// <summary>The sample session as the App wires it.</summary>
internal static class Sample
{
    public static (TerminalSession, FakeTradingServer) Start() => SessionFactory.Sample();

    public static async Task Until(Func<bool> done, int ms = 5000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }
}
