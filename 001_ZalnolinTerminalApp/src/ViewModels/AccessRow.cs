using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Core.Connection;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One entry of the connection dialog: its own access point, its own ping, its own
/// signal bars.</summary>
public sealed partial class AccessRow : ObservableObject
{
    public AccessRow(string name, AccessPoint? point, bool current)
    {
        Name = name;
        Point = point;
        IsCurrent = current;
        // Shown until the first SetPing call, so a fresh entry reads as still measuring.
        _pingText = "…";
    }

    public string Name { get; }
    public AccessPoint? Point { get; }
    public bool IsCurrent { get; }

    [ObservableProperty]
    private string _pingText; // "…" while measuring, "23 ms", or "n/a" for a dead entry

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Bar1), nameof(Bar2), nameof(Bar3), nameof(Bar4))]
    private int _bars; // 0..4 — how many of the four bars are lit

    public bool Bar1 => Bars >= 1;
    public bool Bar2 => Bars >= 2;
    public bool Bar3 => Bars >= 3;
    public bool Bar4 => Bars >= 4;

    /// <summary>The last measured round trip, stored raw (null for a dead entry).</summary>
    public int? Ms { get; private set; }

    /// <summary>
    /// Null marks a dead entry and gives zero bars. Otherwise the bands are 0–79 ms for four bars,
    /// 80–159 for three, 160–299 for two, and anything slower for one.
    /// </summary>
    public void SetPing(int? ms)
    {
        Ms = ms;
        PingText = ms is { } value ? $"{value} ms" : "n/a";
        // Four bars by latency band.
        Bars = ms switch { null => 0, < 80 => 4, < 160 => 3, < 300 => 2, _ => 1 };
    }
}
