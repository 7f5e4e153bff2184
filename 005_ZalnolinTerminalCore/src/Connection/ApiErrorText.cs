/*
 * Exceptions for connection failures: ApiException carries a numeric status and a server code,
 * TransportException flags timeouts, and StreamAuthException holds only a message.
 */
namespace Zalnolin.Terminal.Core.Connection;

public sealed class ApiException(int status, string? codeText, string? serverMessage)
    : Exception($"{status} {codeText}: {serverMessage}")
{
    public int Status { get; } = status;

    /// <summary>
    /// Parsed once at construction. CodeText keeps the raw string, so a code that became Other can
    /// still be read.
    /// </summary>
    public ApiErrorCode Code { get; } = ApiErrorCodes.Parse(codeText);

    public string? CodeText { get; } = codeText;

    public string? ServerMessage { get; } = serverMessage;
}

public sealed class TransportException(string message, bool isTimeout, Exception? inner = null)
    : Exception(message, inner)
{
    public bool IsTimeout { get; } = isTimeout;
}

public sealed class StreamAuthException(string message) : Exception(message);
