namespace Zalnolin.Terminal.Charts;

/// <summary>Bars sorted in ascending order by time; new chunks of older history can be added.</summary>
public sealed class ChartSeries
{
    private readonly List<Bar> _bars;
    public ChartSeries(string symbol, int digits, string timeframeLabel, int timeframeMinutes, IEnumerable<Bar> bars)
    {
        Symbol = symbol;
        Digits = digits;
        TimeframeLabel = timeframeLabel;
        TimeframeMinutes = timeframeMinutes;
        // OrderBy is stable, so bars with equal Time keep their input order.
        _bars = [.. bars.OrderBy(b => b.Time)];
    }

    public string Symbol { get; }
    public int Digits { get; }
    public string TimeframeLabel { get; }
    public int TimeframeMinutes { get; }
    public IReadOnlyList<Bar> Bars => _bars;
    public int Count => _bars.Count;

    /// <summary>Adds (older) bars at the beginning while keeping the order.</summary>
    public int Prepend(IEnumerable<Bar> older)
    {
        if (_bars.Count == 0) { _bars.AddRange(older.OrderBy(b => b.Time)); return _bars.Count; }
        var first = _bars[0].Time;
        // Bars at or after the current first bar are dropped, so an overlapping chunk repeats none
        // already held. The count returned covers only the bars inserted.
        var add = older.Where(b => b.Time < first).OrderBy(b => b.Time).ToList();
        _bars.InsertRange(0, add);
        return add.Count;
    }
}
