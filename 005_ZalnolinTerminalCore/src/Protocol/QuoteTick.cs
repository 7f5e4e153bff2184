namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>
/// One REST snapshot tick for a symbol against the base currency (client-side cross-rate intermediate).
/// </summary>
public readonly record struct QuoteTick(string Symbol, decimal Bid, decimal Ask, long Ts);
