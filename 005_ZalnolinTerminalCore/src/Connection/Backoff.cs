namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// Uniform jitter: a value drawn from [ceiling/2, ceiling], ceiling = first * 2^attempt capped at max.
/// </summary>
public sealed class Backoff(Random random, TimeSpan? first = null, TimeSpan? max = null)
{
    private readonly Random _random = random;

    public TimeSpan First { get; } = first ?? TimeSpan.FromMilliseconds(500);

    public TimeSpan Max { get; } = max ?? TimeSpan.FromSeconds(30);

    /// <summary>
    /// Attempt is clamped to 30 before the power so a large count cannot overflow the double; with
    /// the defaults, attempt 0 gives a 500 ms ceiling, attempt 3 gives 4 s, and attempt 6 onward
    /// hits the 30 s cap.
    /// </summary>
    public TimeSpan Ceiling(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(First.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 30)), Max.TotalMilliseconds));

    public TimeSpan Delay(int attempt)
    {
        var ceiling = Ceiling(attempt).TotalMilliseconds;
        // The result is always at least half the ceiling, so attempt 0 waits between 250 and 500
        // ms.
        return TimeSpan.FromMilliseconds(ceiling / 2 + (_random.NextDouble() * ceiling / 2));
    }
}
