using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Units = Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>A candle chart for one open symbol&amp;timeframe, with its template and tab-scoped
/// one-click trading.</summary>
public sealed partial class ChartTabViewModel : ObservableObject
{
    private readonly TerminalRestClient _rest;
    private int _loadSeq;
    private bool _pagingBusy;
    private bool _noOlder;

    public ChartTabViewModel(TerminalRestClient rest, SymbolInfo symbol, Timeframe timeframe,
        ChartType type = ChartType.Candles, ChartObjectStore? store = null, string? storeKey = null)
    {
        _rest = rest;
        Symbol = symbol;
        _timeframe = timeframe;
        Model = new ChartModel { Type = type };
        OneClick = new OneClickViewModel(symbol);
        if (store is not null && storeKey is not null)
        {
            Model.LoadObjects(store.Load(storeKey, symbol.Name));
            Model.ObjectsChanged += () => store.Save(storeKey, symbol.Name, [.. Model.Objects]);
        }
    }

    /// <summary>A dragged trade line was released at <paramref name="price"/> — the tab decides
    /// whether that means modify-at-price or consequences.</summary>
    public event Action<ChartTabViewModel, TradeLine, double>? TradeLineDropped;

    public OneClickViewModel OneClick { get; }

    /// <summary>A text object was asked to be edited (toolbox add / double-click) — the window
    /// shows the text box.</summary>
    public event Action<ChartTabViewModel, ChartObject>? TextRequested;

    public SymbolInfo Symbol { get; }
    public ChartModel Model { get; }

    public string Header => Symbol.Name + " · " + Timeframes.Label(Timeframe);
    public string Description => Symbol.Description;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    private Timeframe _timeframe;

    public ChartType ChartType
    {
        get => Model.Type;
        set { if (Model.Type != value) { Model.Type = value; OnPropertyChanged(); } }
    }

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string? _error;

    partial void OnTimeframeChanged(Timeframe value) => _ = LoadAsync();

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Each load takes a new sequence number; only the latest one may set the series, the error
        // or clear IsLoading, so a slow reply for an earlier timeframe cannot overwrite a newer
        // one.
        int seq = ++_loadSeq;
        IsLoading = true;
        Error = null;
        // A fresh load resets the end-of-history flag, so paging is allowed again for the new
        // series.
        _noOlder = false;
        try
        {
            CandleDto[] candles = await _rest.GetCandlesAsync(Symbol.Name, Timeframe, 600, ct: ct);
            // Superseded by a later load, which now owns IsLoading and Error, so this one leaves
            // them untouched.
            if (seq != _loadSeq) return; // superseded by a timeframe change
            Model.Series = new ChartSeries(
                Symbol.Name, Symbol.Digits, Timeframes.Label(Timeframe), Timeframes.Minutes(Timeframe),
                candles.Select(ToBar));
        }
        catch (Exception ex) when (ex is ApiException or TransportException)
        {
            // A failure from a superseded load is dropped so it cannot show an error over newer
            // data.
            if (seq == _loadSeq) Error = "Chart data could not be loaded: " + ex.Message;
        }
        finally
        {
            if (seq == _loadSeq) IsLoading = false;
        }
    }

    /// <summary>Pulls the previous page when the user scrolls left past the loaded window.</summary>
    public async Task LoadOlderAsync()
    {
        ChartSeries? series = Model.Series;
        if (_pagingBusy || _noOlder || series is null || series.Count == 0)
            return;
        // Only one page request runs at a time; repeated scroll gestures while it is in flight
        // return early.
        _pagingBusy = true;
        // Reads the current sequence without bumping it, so paging never cancels a full load, but
        // a full load started meanwhile makes this page be discarded.
        int seq = _loadSeq;
        try
        {
            // The oldest loaded bar's time is the paging cursor.
            CandleDto[] older = await _rest.GetCandlesAsync(Symbol.Name, Timeframe, 500, before: series.Bars[0].Time);
            // Both checks are needed: a new load bumps the sequence, and the series instance
            // changes whenever the model is replaced.
            if (seq != _loadSeq || !ReferenceEquals(series, Model.Series))
                return; // timeframe or symbol changed while fetching
            // Zero bars added stops further requests until the next full load resets the flag.
            if (Model.PrependHistory(older.Select(ToBar)) == 0)
                _noOlder = true; // reached the start of history this visit
        }
        catch (Exception ex) when (ex is ApiException or TransportException)
        {
            // scrolling is best-effort; the next gesture retries
        }
        finally
        {
            _pagingBusy = false;
        }
    }

    /// <summary>A dragged trade line was released at <paramref name="price"/>. A subscriber
    /// decides what the drop means; with none attached the drag is cleared so the line snaps
    /// back.</summary>
    public void DropTradeLine(TradeLine line, double price)
    {
        // With no subscriber nothing will move or reset the line, so the drag is cleared here.
        if (TradeLineDropped is { } handler)
            handler(this, line, price);
        else
            Model.SetLineDrag(null);
    }

    /// <summary>Starts editing (empty) or re-editing (seeded from the object) a text object.</summary>
    public void RequestText(ChartObject o) => TextRequested?.Invoke(this, o);

    /// <summary>Re-renders this symbol's open trades/pendings as draggable chart levels.
    /// Positions: entry + SL/TP levels. Orders: the order price plus its SL/TP levels.</summary>
    public void UpdateTradeLines(IReadOnlyList<PositionDto> positions, IReadOnlyList<PendingOrderDto> orders)
    {
        // The DTO prices are converted directly, with no digit scaling, unlike quotes.
        static double Px(decimal m) => (double)m; // mantissa and chart price share the instrument scale

        var lines = new List<TradeLine>();
        // Ordering by id keeps the line list stable between refreshes.
        foreach (PositionDto p in positions.Where(p => p.Symbol == Symbol.Name).OrderBy(p => p.Id))
        {
            bool buy = p.Side == "buy";
            string side = $"#{p.Id} {(buy ? "buy" : "sell")} {Fmt.Lots(p.Lots)}";
            lines.Add(new TradeLine($"p{p.Id}", TradeLineKind.Entry, p.Id, false, buy, Px(p.OpenPrice), side, Draggable: true));
            if (p.Sl is { } sl)
                lines.Add(new TradeLine($"p{p.Id}sl", TradeLineKind.StopLoss, p.Id, false, buy, Px(sl), $"#{p.Id} SL", Draggable: true));
            if (p.Tp is { } tp)
                lines.Add(new TradeLine($"p{p.Id}tp", TradeLineKind.TakeProfit, p.Id, false, buy, Px(tp), $"#{p.Id} TP", Draggable: true));
        }
        foreach (PendingOrderDto o in orders.Where(o => o.Symbol == Symbol.Name).OrderBy(o => o.Id))
        {
            // Order type strings such as "buy_limit" are matched by prefix; the underscore is
            // shown as a space in the label.
            bool buy = o.Type.StartsWith("buy", StringComparison.Ordinal);
            string order = $"#{o.Id} {o.Type.Replace('_', ' ')} {Fmt.Lots(o.Lots)}";
            // The Ids use a "p" or "o" prefix and an "sl"/"tp" suffix, so a position and an order
            // with the same number stay distinct.
            lines.Add(new TradeLine($"o{o.Id}", TradeLineKind.Pending, o.Id, true, buy, Px(o.Price), order, Draggable: true));
            if (o.Sl is { } osl)
                lines.Add(new TradeLine($"o{o.Id}sl", TradeLineKind.StopLoss, o.Id, true, buy, Px(osl), $"#{o.Id} SL", Draggable: true));
            if (o.Tp is { } otp)
                lines.Add(new TradeLine($"o{o.Id}tp", TradeLineKind.TakeProfit, o.Id, true, buy, Px(otp), $"#{o.Id} TP", Draggable: true));
        }
        Model.SetTradeLines(lines);
    }

    public void OnQuote(QuoteSlot q)
    {
        OneClick.OnQuote(q);
        // Without a quote the bid and ask lines are removed, but the one-click panel still
        // receives the slot first.
        if (!q.HasQuote)
        {
            Model.SetQuote(null, null);
            return;
        }
        Model.SetQuote(
            Units.Price.ToChartDouble(q.Bid, Symbol.Digits),
            Units.Price.ToChartDouble(q.Ask, Symbol.Digits));
    }

    private static Bar ToBar(CandleDto c) => new(c.T, (double)c.O, (double)c.H, (double)c.L, (double)c.C, (double)c.V);
}
