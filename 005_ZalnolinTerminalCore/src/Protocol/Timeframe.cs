namespace Zalnolin.Terminal.Core.Protocol;

/// <summary>Chart bar sizes, the server's fixed timeframe set.</summary>
public enum Timeframe
{
    /// <summary>
    /// The order runs from the shortest bar to the longest.
    /// </summary>
    M1, M5, M15, M30,
    H1, H4,
    D1, W1, MN1,
}
