// StandInServer: a stand-in for a real trading server, on this machine only. It is no part of the
// terminal and nothing ships it. It serves the project's own FakeTradingServer (003) on 127.0.0.1
// over real HTTP and WebSocket, so the terminal's other ways in (a listed server, an address typed
// by hand) can be tried without a broker: the REST routes go to fake.Handler, /v1/stream?token=…
// is bridged to fake.Connector. One account, 800017 / sample, seeded as the built-in sample is.
//
//   dotnet run --project stubs/StandInServer -- [--https] PORT [PORT …]
//
// Each port is one access point of the same server. With --https it speaks TLS with a self-signed
// certificate it makes on first use and keeps (see the README for trusting it), and also serves
// GET /servers.json on each port as an update feed would: built from its own ports, not a fixed
// file, one server (this stand-in) whose access points are the https ports it serves, in the form
// ServerDirectory reads. A terminal built with -p:UpdateFeed=https://127.0.0.1:PORT/ lists it.

using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.FakeServer;

namespace Zalnolin.Terminal.StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    /// <summary>Where the certificate is kept between runs, so it is trusted once.</summary>
    public static readonly string CertificateFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "StandInServer");

    private readonly WebApplication _app;

    private StandInServer(WebApplication app, FakeTradingServer fake)
    {
        _app = app;
        Fake = fake;
    }

    public FakeTradingServer Fake { get; }

    /// <summary>The bound addresses, one per port (port 0 takes a free one).</summary>
    public IReadOnlyList<Uri> Addresses => [.. _app.Urls.Select(u => new Uri(u))];

    public static async Task<StandInServer> StartAsync(IReadOnlyList<int> ports, X509Certificate2? certificate = null)
    {
        // Seeded as SessionFactory.Sample seeds the built-in sample.
        var fake = new FakeTradingServer(null, new() { MoveProbability = 0.15 });
        fake.SeedSamplePositions();
        fake.SeedSampleHistory();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        builder.WebHost.ConfigureKestrel(k =>
        {
            foreach (var port in ports)
                k.Listen(IPAddress.Loopback, port, l => { if (certificate is not null) l.UseHttps(certificate); });
        });
        var app = builder.Build();
        app.UseWebSockets();
        var rest = new HttpMessageInvoker(fake.Handler, disposeHandler: false);
        app.Run(ctx => ctx.Request.Path == "/v1/stream" ? StreamAsync(ctx, fake)
            : certificate is not null && ctx.Request.Path == "/servers.json" ? ServerListAsync(ctx, app.Urls)
            : ForwardAsync(ctx, rest));
        await app.StartAsync().ConfigureAwait(false);
        return new StandInServer(app, fake);
    }

    /// <summary>A REST call handed to the fake's handler as it came, and its answer sent back.</summary>
    private static async Task ForwardAsync(HttpContext ctx, HttpMessageInvoker rest)
    {
        var r = ctx.Request;
        using var request = new HttpRequestMessage(new HttpMethod(r.Method),
            new Uri(FakeTradingServer.BaseUri, r.Path.Value + r.QueryString.Value));
        if (r.Headers.Authorization.ToString() is { Length: > 0 } auth)
            request.Headers.TryAddWithoutValidation("Authorization", auth);
        var body = await new StreamReader(r.Body).ReadToEndAsync(ctx.RequestAborted);
        if (body.Length > 0) request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await rest.SendAsync(request, ctx.RequestAborted);
        ctx.Response.StatusCode = (int)response.StatusCode;
        ctx.Response.ContentType = response.Content.Headers.ContentType?.ToString();
        await response.Content.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
    }

    /// <summary>The feed's server list: this stand-in, one access point per address it is bound to.</summary>
    private static Task ServerListAsync(HttpContext ctx, ICollection<string> urls) =>
        ctx.Response.WriteAsJsonAsync(new { version = 1, servers = new[] { new { name = "Stand-in", detail = "Loopback stand-in server",
            access = urls.Select(u => new { name = "Port " + new Uri(u).Port, address = u }) } } });

    /// <summary>One WebSocket bridged to one fake stream connection, frame for frame.</summary>
    private static async Task StreamAsync(HttpContext ctx, FakeTradingServer fake)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var token = ctx.Request.Query["token"].ToString();
        if (token.Length == 0 && ctx.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal))
            token = h["Bearer ".Length..];

        IStreamConnection conn;
        // Refused before the upgrade, so the client sees the handshake's status as a real server sends it.
        try { conn = await fake.Connector.ConnectAsync(token, ctx.RequestAborted); }
        catch (StreamAuthException) { ctx.Response.StatusCode = 401; return; }
        catch (IOException) { ctx.Response.StatusCode = 503; return; }

        await using (conn)
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            var down = DownAsync(ws, conn, stop.Token);
            var up = UpAsync(ws, conn, stop.Token);
            await Task.WhenAny(down, up);
            await stop.CancelAsync();
            try { await Task.WhenAll(down, up); }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException or IOException) { }
        }
    }

    /// <summary>Server to terminal. A close without a code of its own (1006) is a broken link: no close frame.</summary>
    private static async Task DownAsync(WebSocket ws, IStreamConnection conn, CancellationToken ct)
    {
        while (await conn.ReceiveAsync(ct) is { } frame)
            await ws.SendAsync(frame, WebSocketMessageType.Text, true, ct);
        if (conn.CloseCode is { } code and not 1006)
            await ws.CloseOutputAsync((WebSocketCloseStatus)code, null, ct);
        else
            ws.Abort();
    }

    /// <summary>Terminal to server: whole text frames, until the terminal closes.</summary>
    private static async Task UpAsync(WebSocket ws, IStreamConnection conn, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var frame = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return;
            frame.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            await conn.SendAsync(Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length), ct);
            frame.SetLength(0);
        }
    }

    /// <summary>The stand-in's own self-signed certificate for 127.0.0.1 and localhost, made once and kept in
    /// <paramref name="folder"/> (standin.pfx, and standin.crt to trust).</summary>
    public static X509Certificate2 Certificate(string folder)
    {
        var pfx = Path.Combine(folder, "standin.pfx");
        if (!File.Exists(pfx))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=StandInServer (loopback)", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "standin.crt"), made.ExportCertificatePem());
            File.WriteAllBytes(pfx, made.Export(X509ContentType.Pkcs12));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }

    public async ValueTask DisposeAsync()
    {
        // The fake goes first: it drops every stream, so the bridges end and the web server stops at once.
        await Fake.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static async Task<int> Main(string[] args)
    {
        var https = args.Contains("--https");
        var ports = args.Where(a => a != "--https").Select(a => int.TryParse(a, out var p) && p is > 0 and < 65536 ? p : -1).ToList();
        if (ports.Count == 0 || ports.Contains(-1))
        {
            Console.Error.WriteLine("usage: StandInServer [--https] PORT [PORT ...]");
            return 2;
        }

        await using var server = await StartAsync(ports, https ? Certificate(CertificateFolder) : null);
        foreach (var a in server.Addresses) Console.WriteLine($"stand-in trading server on {a} (login 800017, password sample)");
        if (https) Console.WriteLine($"certificate: {Path.Combine(CertificateFolder, "standin.crt")}");
        Console.WriteLine("Ctrl+C stops it.");

        await server._app.WaitForShutdownAsync();
        return 0;
    }
}
