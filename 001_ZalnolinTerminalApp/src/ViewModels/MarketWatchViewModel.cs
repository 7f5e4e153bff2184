using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Market;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>Market Watch. The symbol list is fixed at load, so a tick simply
/// indexes into the fixed row array and patches display properties in place: the grid
/// never rebinds rows while prices stream, which is what keeps a fast feed
/// silky instead of jittery.</summary>
public sealed partial class MarketWatchViewModel : ObservableObject
{
    public ObservableCollection<SymbolRowViewModel> VisibleRows { get; } = new();
    public SymbolRowViewModel[] Rows { get; }
    public IReadOnlyList<SymbolSet> Sets { get; }
    public event Action<SymbolInfo>? ChartRequested;
    public event Action<SymbolInfo>? OrderRequested;

    [ObservableProperty] private SymbolSet _selectedSet;
    [ObservableProperty] private SymbolRowViewModel? _selectedRow;
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private bool _hasHidden;

    // Symbols hidden by quick access (MT5 "Hide"). Session view state, kept in
    // memory only.
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);
    private readonly List<SymbolRowViewModel> _flashing = new();

    public MarketWatchViewModel(IEnumerable<SymbolInfo> symbols)
    {
        Rows = symbols.Select(s => new SymbolRowViewModel(s)).ToArray();
        var groups = Rows.Select(r => r.Symbol.Category).Distinct().ToList();
        // The first set has a null category and matches every row, so Sets[0] is always "All
        // symbols".
        var sets = new List<SymbolSet> { new(Loc.T("All symbols"), null) };
        sets.AddRange(groups.Select(c => new SymbolSet(Title(c), c)));
        Sets = sets.AsReadOnly();
        _selectedSet = Sets[0];
        Refresh();
    }

    [RelayCommand]
    private void NewOrder(SymbolRowViewModel? row)
    {
        row ??= SelectedRow;
        if (row != null) OrderRequested?.Invoke(row.Symbol);
    }

    [RelayCommand]
    private void Hide(SymbolRowViewModel? row)
    {
        row ??= SelectedRow;
        if (row == null) return;
        _hidden.Add(row.Name);
        Refresh();
    }

    [RelayCommand]
    private void ShowAll()
    {
        _hidden.Clear();
        Refresh();
    }

    [RelayCommand]
    private void OpenChart(SymbolRowViewModel? row)
    {
        row ??= SelectedRow;
        if (row != null) ChartRequested?.Invoke(row.Symbol);
    }

    public int HiddenCount => _hidden.Count;

    partial void OnSelectedSetChanged(SymbolSet value) => Refresh();

    /// <summary>Applies a frame of ticks. Nothing rebinds: a tick writes into a
    /// row that already exists, which is why the grid never reflows mid-stream.
    /// Rows that start flashing are tracked, so decay never has to walk the
    /// whole watch.</summary>
    public void Apply(ReadOnlySpan<QuoteSlot> slots, long now, long[] dailyOpen)
    {
        foreach (var s in slots)
        {
            // The unsigned cast folds the negative check into one compare: a slot index of -1
            // becomes 4294967295 and is skipped like any index past the end.
            if ((uint)s.Index >= (uint)Rows.Length) continue;
            var row = Rows[s.Index];
            var wasFlashing = row.IsFlashing;
            // A slot beyond the daily-open array gets 0 as its open rather than throwing.
            if (row.Apply(s, now, s.Index < dailyOpen.Length ? dailyOpen[s.Index] : 0))
            {
                // Added only on the transition into flashing, so a row hit by several ticks while
                // lit appears once in the list.
                if (!wasFlashing) _flashing.Add(row);
            }
        }
    }

    /// <summary>Decay visits only rows that are still live, never the whole
    /// watch.</summary>
    public void Decay(long now)
    {
        // Walks backwards so RemoveAt does not shift rows that are yet to be visited; a row drops
        // out once its Decay returns false.
        for (var i = _flashing.Count - 1; i >= 0; i--)
            if (!_flashing[i].Decay(now)) _flashing.RemoveAt(i);
    }

    private void Refresh()
    {
        // Rebuilds the visible list from the fixed Rows array, so hiding and set changes keep rows
        // in their original load order.
        VisibleRows.Clear();
        foreach (var r in Rows)
            if ((SelectedSet.Category == null || r.Symbol.Category == SelectedSet.Category) && !_hidden.Contains(r.Name))
                VisibleRows.Add(r);
        HasHidden = _hidden.Count > 0;
        // Counts the set before hiding, giving the "of N" total; with 3 of 5 forex rows hidden the
        // footer reads "2 of 5 symbols · 3 hidden".
        var inSet = Rows.Count(r => SelectedSet.Category == null || r.Symbol.Category == SelectedSet.Category);
        Footer = HasHidden
            ? $"{VisibleRows.Count} of {inSet} symbols · {_hidden.Count} hidden"
            : $"{VisibleRows.Count} symbols";
    }

    /// <summary>
    /// Unknown categories are capitalised on the first character; an empty category would throw on
    /// c[0].
    /// </summary>
    private static string Title(string c) => c switch
    {
        "forex" => "Forex", "metals" => "Metals", "energy" => "Energy",
        "indices" => "Indices", "crypto" => "Crypto", _ => char.ToUpperInvariant(c[0]) + c[1..],
    };
}
