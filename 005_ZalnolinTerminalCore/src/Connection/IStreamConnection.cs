namespace Zalnolin.Terminal.Core.Connection;

/// <summary>One open WebSocket session: receives frames, sends text frames and
/// reports the close code once the stream has closed.</summary>
public interface IStreamConnection : IAsyncDisposable
{
    /// <summary>Next delivered text frame as UTF-8 bytes, or null when the stream
    /// has closed; <see cref="CloseCode"/> then tells why.</summary>
    Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken ct);

    /// <summary>Send a text frame as UTF-8.</summary>
    Task SendAsync(string text, CancellationToken ct);

    /// <summary>Close code of the stream, null while open.</summary>
    int? CloseCode { get; }
}
