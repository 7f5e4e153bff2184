/*
 * Immutable settings record for the fake server, using init-only properties with defaults: seed 7,
 * "demo" mode and 26 symbols. Unset nullable members stay null.
 */
namespace Zalnolin.Terminal.FakeServer;

public sealed record FakeServerOptions
{
    public int Seed { get; init; } = 7;
    public string? MinClientVersion { get; init; }
    public string Mode { get; init; } = "demo";
    public int SymbolCount { get; init; } = 26;
    public bool AutoTimers { get; init; } = true;
    public double MoveProbability { get; init; } = 0.55;
    public double TickScale { get; init; } = 6;
    public bool InstantExecution { get; init; }
    public bool CloseSymbolRoute { get; init; } = true;
    public long? GroupMaxDeviationPoints { get; init; }
}
