/*
 * Loads an account's deals and ledger entries for a chosen period and turns them into two views:
 * trades merged with balance operations, and closed positions built by HistoryMath. ReloadAsync
 * works out a millisecond range, either from a preset or from the parsed custom dates, and numbers
 * each request. Only the newest answer reaches Show, which refills both collections, the summary
 * texts and the period caption together. Export reads back the rows Show last produced and the
 * data it stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.History;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>The account's deals and (generated) closed positions over a chosen period.</summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryLoader _loader;
    private readonly SymbolCatalog _catalog;
    private readonly TimeProvider _time;

    /// <summary>
    /// Counts reloads. A response is applied only if its captured number still equals this, so an
    /// older request that finishes after a newer one is dropped.
    /// </summary>
    private int _seq;
    /// <summary>
    /// The last applied history. It stays null until the first successful load, and while it is
    /// null ExportFileName leaves out the date range.
    /// </summary>
    private HistoryData? _data;

    /// <summary>
    /// 0 selects the deals view and 1 selects positions, in the same order as ViewChoices.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsDeals), nameof(IsPositions), nameof(RowsText))] private int _viewIndex;

    /// <summary><see cref="HistoryPeriod"/> index.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCustom))] private int _periodIndex = 3;  // last month
    /// <summary>
    /// Dates in yyyy.MM.dd form. They are read and checked by HistoryMath.TryCustom only when
    /// ReloadAsync runs.
    /// </summary>
    [ObservableProperty] private string _customFrom;
    [ObservableProperty] private string _customTo;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty] private string? _truncatedNote;

    [ObservableProperty] private bool _resultUp;
    [ObservableProperty] private bool _resultDown;
    [ObservableProperty] private bool _hasCredit;

    public static System.Collections.Generic.IReadOnlyList<string> PeriodChoices { get; } =
        new[] { "Today", "Last 3 days", "Last week", "Last month", "Last 3 months", "All history", "Custom period" };

    public static System.Collections.Generic.IReadOnlyList<string> ViewChoices { get; } =
        new[] { "Deals", "Positions" };

    public HistoryViewModel(TerminalRestClient rest, SymbolCatalog catalog, TimeProvider time)
    {
        _loader = new HistoryLoader(rest);
        _catalog = catalog;
        _time = time;

        // Converting to Unix milliseconds and back gives a UTC DateTime, whose Date is today's UTC
        // date. The custom defaults then run from six days ago to today, seven days counting both
        // ends.
        var today = DateTimeOffset.FromUnixTimeMilliseconds(time.GetUtcNow().ToUnixTimeMilliseconds()).UtcDateTime.Date;
        _customFrom = today.AddDays(-6).ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
        _customTo = today.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
    }

    public ObservableCollection<DealRow> Deals { get; } = new();

    public ObservableCollection<ClosedPositionRow> Positions { get; } = new();

    /// <summary>
    /// The index is used as the enum value itself, with no lookup.
    /// </summary>
    public HistoryPeriod Period => (HistoryPeriod)PeriodIndex;

    public bool IsCustom => Period == HistoryPeriod.Custom;

    public bool IsDeals => ViewIndex == 0;

    public bool IsPositions => ViewIndex == 1;

    public bool HasError => Error is not null;

    /// <summary>E.g. "12 rows" / "1 position".</summary>
    public string RowsText => IsDeals ? Count(Deals.Count, "row") : Count(Positions.Count, "position");

    /// <summary>
    /// For example, Count(1, "row") gives "1 row", and Count(1234, "position") gives "1,234
    /// positions" with invariant grouping.
    /// </summary>
    private static string Count(int n, string what) => n.ToString("N0", CultureInfo.InvariantCulture) + " " + what + (n == 1 ? "" : "s");

    [ObservableProperty] private string _periodText = "";
    [ObservableProperty] private string _profitText = "—";
    [ObservableProperty] private string _commissionText = "—";
    [ObservableProperty] private string _swapText = "—";
    [ObservableProperty] private string _depositText = "—";
    [ObservableProperty] private string _withdrawalText = "—";
    [ObservableProperty] private string _creditText = "—";
    [ObservableProperty] private string _resultText = "—";

    /// <summary>
    /// Symbols missing from the catalog fall back to 5 decimal places.
    /// </summary>
    private int Digits(string symbol) => _catalog.TryGet(symbol, out var info) ? info.Digits : 5;

    [RelayCommand]
    private Task Refresh() => ReloadAsync();

    partial void OnPeriodIndexChanged(int value)
    {
        // Choosing Custom does not start a load. The custom range is read when Refresh runs.
        if (!IsCustom) _ = ReloadAsync();
    }

    /// <summary>Loads the selected period; ignores stale answers by request sequence.</summary>
    public async Task ReloadAsync()
    {
        long from, to;
        if (IsCustom)
        {
            // Bad custom text sets Error and returns before the sequence number is bumped, so a
            // load already in flight can still apply and IsLoading is left as it was.
            if (!HistoryMath.TryCustom(CustomFrom, CustomTo, out from, out to, out var error)) { Error = error; return; }
        }
        else
            (from, to) = HistoryMath.Period(Period, _time.GetUtcNow().ToUnixTimeMilliseconds());

        var seq = ++_seq;
        IsLoading = true;
        Error = null;

        try
        {
            var data = await _loader.LoadAsync(from, to);
            // A newer request started during the await, and its result will be shown instead of
            // this one.
            if (seq != _seq) return;

            Show(data);
        }
        catch (Exception ex) when (ex is ApiException or TransportException)
        {
            if (seq != _seq) return;
            Error = ex is ApiException api ? $"History could not be loaded: {api.Message}" : "History could not be loaded: no answer from the server. Try again.";
        }
        finally
        {
            // Only the newest request clears IsLoading, so an older one finishing cannot hide the
            // spinner of a newer load.
            if (seq == _seq) IsLoading = false;
        }
    }

    private void Show(HistoryData data)
    {
        _data = data;
        Deals.Clear();

        // Trade deals and balance-type ledger entries are merged, newest first, with ties broken
        // by Id descending. Ledger entries that are not balance operations are left out.
        var rows = data.Deals
            .Select(d => (d.Time, d.Id, Row: DealRowOf(d)))
            .Concat(data.Ledger.Where(l => HistoryMath.IsBalanceOperation(l.Type)).Select(l => (l.Time, l.Id, Row: BalanceRowOf(l))))
            .OrderByDescending(r => r.Time).ThenByDescending(r => r.Id);

        foreach (var r in rows) Deals.Add(r.Row);

        Positions.Clear();
        foreach (var p in HistoryMath.Positions(data.Deals)) Positions.Add(PositionRowOf(p));

        var s = HistoryMath.Summary(data.Deals, data.Ledger);
        ProfitText = Fmt.Money(s.Profit);
        CommissionText = Fmt.Money(s.Commission);
        SwapText = Fmt.Money(s.Swap);
        DepositText = Fmt.Money(s.Deposits);
        WithdrawalText = Fmt.Money(s.Withdrawals);
        // Credit and adjustments are shown as one figure. For example, credit 100 and adjustment
        // -100 sum to zero, so HasCredit is false.
        CreditText = Fmt.Money(s.Credit + s.Adjustments);
        HasCredit = s.Credit + s.Adjustments != 0;
        ResultText = Fmt.MoneySigned(s.Result);
        ResultUp = s.Result > 0;
        ResultDown = s.Result < 0;

        // The first ten characters of Fmt.Time are used as the date. All history shows only the
        // end date.
        PeriodText = Period == HistoryPeriod.AllHistory ? "All history to " + Fmt.Time(data.To)[..10] + " (server time)"
                                                 : Fmt.Time(data.From)[..10] + " to " + Fmt.Time(data.To)[..10] + " (server time)";

        // Set when the loader capped the deals at MaxRows. Otherwise null.
        TruncatedNote = data.Truncated ? "Showing the newest " + _loader.MaxRows.ToString("N0", CultureInfo.InvariantCulture) + " deals of this period. Choose a shorter period to see older ones." : null;

        // RowsText depends on collection counts, which do not raise its notification, so it is
        // raised here after the refill.
        OnPropertyChanged(nameof(RowsText));
    }

    // ---- per-view rows -----------------------------------------------------------------------------

    private DealRow DealRowOf(DealDto x)
    {
        var digits = Digits(x.Symbol);
        return new DealRow(
            Fmt.Time(x.Time), x.Id.ToString(CultureInfo.InvariantCulture), x.Symbol, x.Side, x.Entry,
            Fmt.Lots(x.Lots), Fmt.PriceOf(x.Price, digits), Fmt.Money(x.Commission), Fmt.Money(x.Swap),
            x.Entry == "in" ? "" : Fmt.Money(x.Profit),
            x.Entry != "in" && x.Profit > 0, x.Entry != "in" && x.Profit < 0, false,
            ReasonText(x.Reason));
    }

    /// <summary>
    /// Balance rows leave the trade columns empty, put the ledger type text in the Type column and
    /// the amount in the profit column, and use the note as the comment.
    /// </summary>
    private static DealRow BalanceRowOf(LedgerEntryDto l) => new(
        Fmt.Time(l.Time), l.Id.ToString(CultureInfo.InvariantCulture), "",
        HistoryMath.BalanceTypeText(l.Type), "", "", "", "", "", Fmt.Money(l.Amount),
        l.Amount > 0, l.Amount < 0, true, l.Note ?? "");

    private ClosedPositionRow PositionRowOf(ClosedPosition p)
    {
        var digits = Digits(p.Symbol);
        return new(
            p.OpenTime is { } o ? Fmt.Time(o) : "—",
            p.PositionId.ToString(CultureInfo.InvariantCulture),
            p.Symbol, p.Side, p.Side == "buy", Fmt.Lots(p.Lots),
            p.OpenPrice is { } op ? Fmt.PriceOf(op, digits) : "—",
            Fmt.Time(p.CloseTime), Fmt.PriceOf(p.ClosePrice, digits),
            Fmt.Money(p.Commission), Fmt.Money(p.Swap), Fmt.Money(p.Profit),
            p.Profit > 0, p.Profit < 0);
    }

    /// <summary>
    /// Client-initiated deals show no reason. Unknown codes show with underscores turned into
    /// spaces, so "margin_call" becomes "margin call".
    /// </summary>
    private static string ReasonText(string reason) => reason switch
    {
        "client" => "", "sl" => "stop loss", "tp" => "take profit", "stopout" => "stop out", "admin" => "by the broker",
        _ => reason.Replace('_', ' '),
    };

    // ---- export -------------------------------------------------------------------------------------

    /// <summary>File name for the current view and period.</summary>
    public string ExportFileName(string login)
    {
        // Before any load the name has no range and becomes history-<login>-deals.csv or
        // history-<login>-positions.csv.
        var range = _data is null ? "" : Period == HistoryPeriod.AllHistory ? "-all-" + Fmt.Time(_data.To)[..10]
                                                                     : "-" + Fmt.Time(_data.From)[..10] + "-" + Fmt.Time(_data.To)[..10];
        return $"history-{login}-{(IsDeals ? "deals" : "positions")}{range}.csv";
    }

    public string ExportCsv()
    {
        // Only the current view is exported, using the already formatted row strings in display
        // order.
        if (IsDeals)
        {
            return Csv.Write(new[] { "Time", "Deal", "Symbol", "Type", "Direction", "Volume", "Price", "Commission", "Swap", "Profit", "Comment" },
                Deals.Select(r => (System.Collections.Generic.IReadOnlyList<string>)new[] { r.Time, r.Ticket, r.Symbol, r.Type, r.Entry, r.Volume, r.Price, Mv(r.Commission), Mv(r.Swap), Mv(r.Profit), r.Comment }));
        }

        // Rows without an open time or open price export the same dash that the view shows.
        return Csv.Write(new[] { "Open time", "Position", "Symbol", "Type", "Volume", "Open price", "Close time", "Close price", "Commission", "Swap", "Profit" },
            Positions.Select(r => (System.Collections.Generic.IReadOnlyList<string>)new[] { r.OpenTime, r.Ticket, r.Symbol, r.Type, r.Volume, r.OpenPrice, r.CloseTime, r.ClosePrice, Mv(r.Commission), Mv(r.Swap), Mv(r.Profit) }));
    }

    /// <summary>Money text without spaces, for CSV.</summary>
    internal static string Mv(string s) => s.Replace(" ", "");
}
