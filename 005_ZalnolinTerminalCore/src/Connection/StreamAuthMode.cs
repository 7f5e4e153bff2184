namespace Zalnolin.Terminal.Core.Connection;

/// <summary>How the WebSocket token is carried when the stream is opened.</summary>
public enum StreamAuthMode
{
    /// <summary>
    /// QueryToken puts the token in the connection URL; Header sends it as a request header.
    /// </summary>
    QueryToken,
    Header,
}
