using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.Trading
{
    /// <summary>
    /// Result of submitting an order: its <see cref="OrderOutcomeKind"/>, the client order id and,
    /// when available, the server's <see cref="OrderResultDto"/>, an error and a message.
    /// </summary>
    public sealed record OrderOutcome(
        OrderOutcomeKind Kind,
        string ClientOrderId,
        OrderResultDto? Result = null,
        ApiException? Error = null,
        string? Message = null);

    /// <summary>
    /// Result of submitting a trade action, typed by <see cref="TradeOutcomeKind"/>, with the client order id,
    /// a message and, optionally, an error and the server's result.
    /// </summary>
    public sealed record TradeOutcome(
        TradeOutcomeKind Kind,
        string ClientOrderId,
        string Message,
        ApiException? Error = null,
        object? Result = null)
    {
        /// <summary>Returns <see cref="Result"/> as <typeparamref name="T"/>, or null if it is not of that type.</summary>
        public T? ResultAs<T>() where T : class => Result as T;
    }
}
