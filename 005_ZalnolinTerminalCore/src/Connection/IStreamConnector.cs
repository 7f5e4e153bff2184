namespace Zalnolin.Terminal.Core.Connection;

/// <summary>Opens one WebSocket with the given token.</summary>
public interface IStreamConnector
{
    /// <summary>
    /// The token is carried as StreamAuthMode selects.
    /// </summary>
    Task<IStreamConnection> ConnectAsync(string token, CancellationToken ct);
}
