using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.FakeServer;

internal sealed class FakeApiError : Exception
{
    public FakeApiError(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
    public int Status { get; }
    public string Code { get; }
}

internal sealed class FakeAccount
{
    public FakeAccount(long id, string login, string password, string name, decimal balance, int leverage)
    {
        Id = id;
        Login = login;
        Password = password;
        Name = name;
        Balance = balance;
        Leverage = leverage;
    }

    public long Id { get; }
    public string Login { get; }
    public string Password { get; }
    public string Name { get; }
    public decimal Balance { get; set; }
    public int Leverage { get; }
    public bool Dirty { get; set; }
    public List<FakePosition> Positions { get; } = new();
    public List<FakeOrder> Orders { get; } = new();
    public List<DealDto> Deals { get; } = new();
    public List<FakeLedger> Ledger { get; } = new();
}

internal sealed record FakeLedger(long Id, string Type, decimal Amount, decimal BalanceAfter, string Note, long Time);

internal sealed class FakePosition
{
    public FakePosition(long id, string symbol, string side, long volume, long openPrice, long openTime,
        long? sl, long? tp, string comment)
    {
        Id = id;
        Symbol = symbol;
        Side = side;
        Volume = volume;
        OpenPrice = openPrice;
        OpenTime = openTime;
        Sl = sl;
        Tp = tp;
        Comment = comment;
    }

    public long Id { get; }
    public string Symbol { get; }
    public string Side { get; }
    public long Volume { get; set; }
    public long OpenPrice { get; }
    public long OpenTime { get; }
    public long? Sl { get; set; }
    public long? Tp { get; set; }
    public string Comment { get; }
}

internal sealed record FakeOrder(
    long Id, string Symbol, string Type, long Volume, long Price,
    long? Sl, long? Tp, long? Expiry, long CreatedAt, string Comment);

internal sealed class FakeHttpHandler : HttpMessageHandler
{
    private readonly FakeTradingServer server;
    public FakeHttpHandler(FakeTradingServer server) => this.server = server;

    /// <summary>
    /// Every request is answered by server.HandleAsync, so no network call is made and the response
    /// is whatever the server builds.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => server.HandleAsync(request, cancellationToken);
}

internal sealed class FakeStreamConnector : IStreamConnector
{
    private readonly FakeTradingServer server;
    public FakeStreamConnector(FakeTradingServer server) => this.server = server;

    /// <summary>
    /// Completes synchronously, using the connection object returned by server.Connect for this
    /// token.
    /// </summary>
    public Task<IStreamConnection> ConnectAsync(string token, CancellationToken ct)
        => Task.FromResult<IStreamConnection>(server.Connect(token));
}

internal sealed class FakeStreamConnection : IStreamConnection
{
    private readonly FakeTradingServer server;
    /// <summary>
    /// SingleReader promises the channel that only one ReceiveAsync runs at a time. Because the
    /// channel is unbounded, TryWrite fails only after the writer is completed.
    /// </summary>
    private readonly Channel<byte[]> _in =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    public FakeStreamConnection(FakeTradingServer server, FakeAccount account)
    {
        this.server = server;
        Account = account;
    }

    public FakeAccount Account { get; }
    public HashSet<string>? Subs { get; set; }
    public int? CloseCode { get; private set; }

    /// <summary>
    /// After ServerClose or DisposeAsync, TryWrite returns false and the message is silently
    /// dropped.
    /// </summary>
    public void Push(string json) => _in.Writer.TryWrite(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// CloseCode is set before completing, so a reader that gets null can already see it. Messages
    /// queued earlier are still delivered first.
    /// </summary>
    public void ServerClose(int code = 1006)
    {
        CloseCode = code;
        _in.Writer.TryComplete();
    }

    public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken ct)
    {
        try
        {
            byte[] b = await _in.Reader.ReadAsync(ct).ConfigureAwait(false);
            return b;
        }
        catch (ChannelClosedException)
        {
            // The channel throws this only once it is completed and drained; null marks the end of
            // the stream.
            return null;
        }
    }

    public Task SendAsync(string text, CancellationToken ct)
    {
        // IsCompleted becomes true only after completion and after every queued message has been
        // read. Until then, sends still reach the server.
        if (_in.Reader.Completion.IsCompleted) throw new IOException("connection closed");
        // Runs synchronously on the caller's thread; the returned task is already complete.
        server.OnClientMessage(this, text);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Leaves CloseCode null unless ServerClose ran first, then takes this connection off the
        // server.
        _in.Writer.TryComplete();
        server.Remove(this);
        return ValueTask.CompletedTask;
    }
}
