using System.Net;
using System.Net.WebSockets;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// <see cref="IStreamConnector"/> over <see cref="ClientWebSocket"/>. The server's limits
/// (4 KB client frames, 30 s of silence) mean there is no protocol-level keep-alive:
/// <see cref="ClientWebSocketOptions.KeepAliveInterval"/> stays zero, the app heartbeats instead.
/// </summary>
public sealed class WebSocketStreamConnector : IStreamConnector
{
    private readonly Uri _streamUri;
    private readonly StreamAuthMode _mode;

    public WebSocketStreamConnector(Uri streamUri, StreamAuthMode mode = StreamAuthMode.QueryToken)
    {
        _streamUri = streamUri;
        _mode = mode;
    }

    public async Task<IStreamConnection> ConnectAsync(string token, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        // Needed so HttpStatusCode is filled in when the handshake fails; the 401 filter below
        // reads it.
        ws.Options.CollectHttpResponseDetails = true;
        // Zero turns off WebSocket ping frames; liveness comes only from the app-level heartbeat.
        ws.Options.KeepAliveInterval = TimeSpan.Zero;

        var uri = _streamUri;
        if (_mode == StreamAuthMode.QueryToken)
        {
            uri = new UriBuilder(_streamUri)
            {
                Query = "token=" + Uri.EscapeDataString(token)
            }.Uri;
        }
        else
        {
            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        }

        try
        {
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch (WebSocketException) when (ws.HttpStatusCode == HttpStatusCode.Unauthorized)
        {
            // revoked, or the embedded server rejecting a token it no longer has: not transient
            ws.Dispose();
            throw new StreamAuthException("stream login refused (401)");
        }
        catch
        {
            ws.Dispose();
            throw;
        }

        return new WebSocketStreamConnection(ws);
    }
}
