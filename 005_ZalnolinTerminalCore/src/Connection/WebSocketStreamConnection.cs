using System.Net.WebSockets;
using System.Text;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// <see cref="IStreamConnection"/> over an open <see cref="ClientWebSocket"/>. Sends are serialised:
/// the heartbeat and a subscription change may send at the same moment.
/// </summary>
internal sealed class WebSocketStreamConnection(ClientWebSocket ws) : IStreamConnection
{
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly byte[] _buffer = new byte[16 * 1024];

    public int? CloseCode { get; private set; }

    public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken ct)
    {
        var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(_buffer, ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    CloseCode = (int?)ws.CloseStatus ?? 1005;
                    return null;
                }
                frame.Write(_buffer, 0, r.Count);
                if (r.EndOfMessage) return frame.ToArray();
            }
        }
        catch (WebSocketException)
        {
            // No close frame: the link broke.
            CloseCode = 1006;
            return null;
        }
    }

    public async Task SendAsync(string text, CancellationToken ct)
    {
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _send.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        ws.Abort();
        ws.Dispose();
        _send.Dispose();
        return ValueTask.CompletedTask;
    }
}
