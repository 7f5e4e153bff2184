using System.Net;
using System.Net.Http;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.FakeServer;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// A session wired to either the in-process fake (offline demo) or a running trade
/// node. Owns the server when it created one.
/// </summary>
public sealed class SessionHandle : IAsyncDisposable
{
    public SessionHandle(TerminalSession session, bool isSample, string serverName, FakeTradingServer? fake)
    {
        Session = session;
        IsSample = isSample;
        ServerName = serverName;
        Fake = fake;
    }
    public TerminalSession Session { get; }
    public bool IsSample { get; }
    public string ServerName { get; }
    public FakeTradingServer? Fake { get; }

    // The node this session talks to when it came from the directory, so an
    // account on a different server can be opened as a second session.
    public TradeServer? Server { get; init; }
    public AccessPoint? AccessPoint { get; init; }

    public async ValueTask DisposeAsync()
    {
        await Session.DisposeAsync().ConfigureAwait(false);
        // The fake is disposed only after the session, so the session closes while its server can
        // still answer.
        if (Fake is not null) await Fake.DisposeAsync().ConfigureAwait(false);
    }
}

public static class SessionFactory
{
    public const string SampleLogin = "800017";
    public const string SamplePassword = "sample";

    /// <summary>
    /// Wires the terminal to the fake in-process over the real
    /// HTTP/WebSocket path — every protocol and auth edge exercised.
    /// </summary>
    public static (TerminalSession Session, FakeTradingServer Fake) Sample(
        TimeProvider? time = null, FakeServerOptions? options = null)
    {
        // With no options given, the demo uses a move probability of 0.15.
        var fake = new FakeTradingServer(time, options ?? new() { MoveProbability = 0.15 });
        // Positions and history are seeded for the sample login before the client is built, so the
        // first login already sees them.
        fake.SeedSamplePositions(SampleLogin);
        fake.SeedSampleHistory(SampleLogin);

        var client = new TerminalRestClient(
            new HttpClient(fake.Handler), FakeTradingServer.BaseUri,
            retryBackoff: TimeSpan.FromSeconds(10), time: time);
        var session = new TerminalSession(client, fake.Connector, time);
        return (session, fake);
    }

    /// <summary>
    /// Synchronous wrapper that boots the sample and connects it. Blocks; meant for
    /// the app's start-up path.
    /// </summary>
    public static SessionHandle StartSample()
    {
        var (session, fake) = Sample();
        try
        {
            // Task.Run keeps the awaits off the calling thread's synchronization context, so
            // blocking on them here does not deadlock the UI thread.
            Task.Run(async () =>
            {
                await session.LoginAsync(SampleLogin, SamplePassword).ConfigureAwait(false);
                await session.LoadDailyOpensAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
            // The stream starts only after login and daily opens have loaded.
            session.StartStream();
            return new SessionHandle(session, true, "Tidegate-Sample", fake);
        }
        catch
        {
            // On any failure both the session and the fake are disposed before rethrowing, so a
            // failed start leaves no server running.
            session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            fake.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    /// <summary>The plain session against a node's base URI (<c>wss://.../</c> for the stream).</summary>
    public static TerminalSession Remote(Uri baseUri)
    {
        // One shared connection pool for the whole terminal — many REST calls per
        // second (polling, warm-up, order loads) and a busy live
        // stream have to share it without starving one another.
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        var client = new TerminalRestClient(
            new HttpClient(handler)
            {
                // HTTP/2 multiplexes all those requests over one connection; fall
                // back to 1.1 only where the path does not offer it.
                DefaultRequestVersion = System.Net.HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            }, baseUri);
        var streamUri = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = "/v1/stream"
        }.Uri;
        return new TerminalSession(client, new WebSocketStreamConnector(streamUri));
    }
}
