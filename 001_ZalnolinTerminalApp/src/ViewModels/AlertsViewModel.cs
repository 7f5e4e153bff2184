/*
 * Presents a price alert book as formatted rows and lets the user add, remove and switch alerts.
 * Rows are rebuilt from the book whenever it raises Changed, so the commands only call the book
 * and never edit Rows themselves. The entry form holds a symbol, a condition index and price text.
 * Changing the symbol or the condition refills the price from the quote table, which is fetched
 * anew on each fill.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Data.Converters;
using Zalnolin.Terminal.Core.Alerts;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;
using SymbolList = System.Collections.Generic.IReadOnlyList<Zalnolin.Terminal.Core.Market.SymbolInfo>;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>
/// Read and write access to the price alert book.
/// </summary>
public sealed partial class AlertsViewModel : ObservableObject
{
    /// <summary>
    /// Labels a row's toggle button from its Active flag: true gives "Switch off", false gives
    /// "Switch on".
    /// </summary>
    public static IValueConverter ToggleText { get; } =
        new FuncValueConverter<bool, string>(active => active ? "Switch off" : "Switch on");
    private readonly SymbolCatalog _catalog;
    /// <summary>
    /// Invoked on every price fill, so each fill reads the quote table returned at that moment
    /// rather than one captured at construction.
    /// </summary>
    private readonly Func<QuoteTable> _quotes;

    public AlertsViewModel(SymbolCatalog catalog, Func<QuoteTable> quotes, PriceAlertBook book)
    {
        _catalog = catalog;
        _quotes = quotes;
        Book = book;
        // A snapshot of the catalog's symbols; the first one, or null if there are none,
        // preselects the form.
        Symbols = catalog.Symbols.ToArray();
        _newSymbol = Symbols.FirstOrDefault();
        // Subscribed before the first Refresh so that later book changes keep Rows in step.
        book.Changed += Refresh;
        Refresh();
        FillPrice();
    }

    public ObservableCollection<AlertRow> Rows { get; } = new();

    public PriceAlertBook Book { get; }

    /// <summary>Every loaded symbol.</summary>
    public SymbolList Symbols { get; }

    [ObservableProperty] private SymbolInfo? _newSymbol;

    /// <summary>
    /// Cast straight to AlertCondition wherever it is used.
    /// </summary>
    [ObservableProperty] private int _conditionIndex;

    /// <summary>Every condition, as text.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Conditions { get; } =
        Enum.GetValues<AlertCondition>()
            .Select(PriceAlert.ConditionText).ToArray();

    [ObservableProperty] private string _priceText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public bool HasError => Error is not null;

    [ObservableProperty] private bool _hasAlerts;

    [ObservableProperty] private string _countText = "";

    /// <summary>Sets the price from the current quote for the current symbol and condition.</summary>
    public void FillPrice()
    {
        // A change of symbol or condition clears any stale validation message.
        Error = null;
        var s = NewSymbol;
        if (s is null) return;
        var q = _quotes().Get(s.Index);
        // Without a quote the price box is emptied, so it does not keep a price typed for another
        // symbol.
        if (!q.HasQuote) { PriceText = ""; return; }
        // Bid conditions start from the bid. Every other condition starts
        // from the ask.
        var arm = (AlertCondition)ConditionIndex is AlertCondition.BidAtOrAbove or AlertCondition.BidAtOrBelow
            ? true : false;
        // Formatted with the symbol's own decimal places, the same count Add accepts; for example,
        // a bid condition takes the bid and every other condition takes the ask.
        PriceText = s.FormatPrice(arm ? q.Bid : q.Ask);
    }

    public void Prepare(SymbolInfo s)
    {
        NewSymbol = s;
        FillPrice();
    }

    [RelayCommand]
    private void Add()
    {
        Error = null;
        var s = NewSymbol;
        if (s is null) { Error = "Choose a symbol."; return; }
        // A parse that succeeds but yields no value is treated as a missing price.
        if (!TradeRules.TryParsePrice(PriceText, s.Digits, out var p) || p is null)
        { Error = $"Enter a price with up to {s.Digits} decimals."; return; }
        Book.Add(s, (AlertCondition)ConditionIndex, p.Value, out var err);
        // The book reports a rejection through err; a null err clears the message.
        Error = err;
    }

    [RelayCommand]
    private void Remove(AlertRow row)
    {
        if (row is not null) Book.Remove(row.Id);
    }

    [RelayCommand]
    private void Toggle(AlertRow row)
    {
        // The new enabled state is the inverse of the row's Active flag.
        if (row is not null) Book.SetEnabled(row.Id, !row.Active);
    }

    /// <summary>Rebuilds the rows from the book, newest state of each alert.</summary>
    private void Refresh()
    {
        Rows.Clear();
        foreach (var a in Book.Alerts)
        {
            // An alert whose symbol is not in the catalog is formatted with zero decimals.
            var digits = _catalog.TryGet(a.Symbol, out var s) ? s.Digits : 0;
            var triggered = a.TriggeredAt is not null;
            // A triggered alert with no recorded price shows 0 at that precision.
            var state = triggered ? "Triggered at " + Price.Format(a.TriggeredPrice ?? 0, digits)
                : a.Enabled ? "Active" : "Off";
            Rows.Add(new AlertRow(a.Id, a.Symbol, PriceAlert.ConditionText(a.Condition),
                Price.Format(a.PricePoints, digits), state, a.IsActive, triggered, a.Enabled));
        }
        // Recomputed on every rebuild: 0 rows gives false and "0 alerts", 1 row gives "1 alert",
        // and 3 rows give "3 alerts".
        HasAlerts = Rows.Count > 0;
        CountText = Rows.Count == 1 ? "1 alert" : $"{Rows.Count} alerts";
    }

    /// <summary>
    /// Picking another symbol or condition calls FillPrice, which replaces any typed price.
    /// </summary>
    partial void OnNewSymbolChanged(SymbolInfo? value) => FillPrice();

    partial void OnConditionIndexChanged(int value) => FillPrice();
}
