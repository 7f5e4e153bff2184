using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.State;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>
/// View-model нижнего тулбокса: вкладки Trade (positions + pending orders), Exposure,
/// Journal (хронология сообщений). Строки обновляются на месте по индексу — правка не
/// пересоздаёт DataGrid (task 8.7).
/// </summary>
public sealed partial class ToolboxViewModel : ObservableObject
{
    private readonly SymbolCatalog _catalog;

    /// <summary>Вкладка «net exposure»: позиции, свёрнутые по символам (task 13.4).</summary>
    [ObservableProperty]
    private bool _hasExposure;

    public ToolboxViewModel(SymbolCatalog catalog)
    {
        _catalog = catalog;
    }

    public ObservableCollection<PositionRow> Positions { get; } = new();

    public ObservableCollection<OrderRow> Orders { get; } = new();

    // --- Net exposure (task 13.4) ---

    public ObservableCollection<ExposureRow> Exposure { get; } = new();

    // Полный снимок exposure и фильтр NetFilter (task 2.1b) — фильтруем на проекции,
    // не трогая торговый снимок.
    private List<ExposureRow> _exposureAll = [];

    [ObservableProperty]
    private string _netFilter = "";

    [ObservableProperty]
    private ExposureRow? _selectedExposure;

    [ObservableProperty] private string _netTotalTrades = "";
    [ObservableProperty] private string _netTotalProfit = "—";
    [ObservableProperty] private string _netTotalStatus = "";
    [ObservableProperty] private bool _netTotalUp;
    [ObservableProperty] private bool _netTotalDown;

    partial void OnNetFilterChanged(string value) => Sync(Exposure, FilterNet());

    private List<ExposureRow> FilterNet()
    {
        // Фильтр по подстроке символа без учёта регистра (task 2.1b).
        if (string.IsNullOrWhiteSpace(NetFilter))
        {
            return _exposureAll;
        }
        // A whitespace-only filter returns the list itself rather than a copy, and Sync only reads
        // it.
        return _exposureAll.Where(r => r.Symbol.Contains(NetFilter.Trim(),
            StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Статус P/L-ячейки: «in loss» / «in profit» / «breakeven».</summary>
    private static string StatusOf(decimal pr, bool unknown) =>
        unknown ? "" : pr > 0 ? "in profit" : pr < 0 ? "in loss" : "breakeven";

    public const int AlertsTab = 3;

    /// <summary>Вкладка Alerts (task 13.2).</summary>
    public AlertsViewModel? Alerts { get; set; }

    /// <summary>Вкладка History (task 13.3).</summary>
    public required HistoryViewModel History { get; init; }

    // --- Сводка счёта: баланс / эквити / маржа из account snapshot ---

    [ObservableProperty] private string _balance = "—";
    [ObservableProperty] private string _equity = "—";
    [ObservableProperty] private string _margin = "—";
    [ObservableProperty] private string _freeMargin = "—";
    [ObservableProperty] private string _marginLevel = "—";
    [ObservableProperty] private string _profit = "—";
    [ObservableProperty] private bool _profitUp;
    [ObservableProperty] private bool _profitDown;
    [ObservableProperty] private string _currency = "";
    [ObservableProperty] private bool _stale;

    [ObservableProperty] private bool _hasOrders;

    [ObservableProperty] private bool _hasPositions;

    /// <summary>Заголовок вкладки с числом позиций и ордеров (N16.3): "Trade" или "Trade (4)".</summary>
    [ObservableProperty]
    private string _tradeTabHeader = Services.Loc.T("Trade");

    /// <summary>Отфильтрованный журнал торговых сообщений (сначала новые); записи приходят
    /// в <c>UpdateJournal</c> по монотонному <c>Seq</c>.</summary>
    public ObservableCollection<JournalRow> Journal { get; } = new();

    /// <summary>Выделенная позиция.</summary>
    [ObservableProperty]
    private PositionRow? _selectedPosition;

    /// <summary>Выделенный pending-ордер.</summary>
    [ObservableProperty]
    private OrderRow? _selectedOrder;

    /// <summary>Фильтр журнала по уровню (task 5.6): index 0 = All messages,
    /// 1 = Warnings and errors, 2 = Errors only — те же варианты в комбо и в контекстном меню.</summary>
    public static IReadOnlyList<string> JournalLevels { get; } =
        new[] { "All messages", "Warnings and errors", "Errors only" };

    /// <summary>Полный журнал (без фильтров, до 500) — фильтрация и копирование отсюда.</summary>
    private readonly List<JournalRow> _journalAll = new();

    [ObservableProperty] private int _journalLevelIndex;

    /// <summary>Фильтр журнала по тексту и источнику (task 5.6): подстрока без учёта регистра.</summary>
    [ObservableProperty] private string _journalFilter = "";

    [ObservableProperty] private JournalRow? _selectedJournalRow;

    /// <summary>Счётчик сообщений одной строкой (task 5.6).</summary>
    [ObservableProperty] private string _journalCountText = "";

    partial void OnJournalLevelIndexChanged(int value) => RefilterJournal();

    partial void OnJournalFilterChanged(string value) => RefilterJournal();

    private void RefilterJournal()
    {
        Journal.Clear();
        foreach (var row in _journalAll)
        {
            if (Passes(row))
            {
                Journal.Add(row);
            }
        }
        // Shows "N messages" when nothing is hidden by the filter, otherwise "shown of total".
        JournalCountText = Journal.Count == _journalAll.Count
            ? $"{_journalAll.Count} messages"
            : $"{Journal.Count} of {_journalAll.Count} messages";
    }

    /// <summary>Журнал в текст: всё или только выделенная строка (task 5.6).</summary>
    public string JournalText(bool selectedOnly)
    {
        // Falls back to the whole filtered journal when nothing is selected. Only visible rows are
        // copied, never the hidden ones.
        if (selectedOnly && SelectedJournalRow is { } one)
        {
            return one.Line;
        }
        // Copies lines in newest-first display order.
        return string.Join(Environment.NewLine, Journal.Select(x => x.Line));
    }

    private bool Passes(JournalRow r)
    {
        // Index 1 keeps warnings and errors, any other non-zero index keeps errors only, and 0
        // keeps everything.
        var levelOk = JournalLevelIndex == 0 || (JournalLevelIndex == 1
            ? (r.Warning || r.Error) : r.Error);
        if (!levelOk)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(JournalFilter))
        {
            return true;
        }
        // The query is trimmed, and a whitespace-only query matches all rows.
        var q = JournalFilter.Trim();
        return r.Message.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.Source.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Symbols missing from the catalog are formatted with 5 decimal places.
    /// </summary>
    private int Digits(string symbol) =>
        _catalog.TryGet(symbol, out var info) ? info.Digits : 5;

    /// <summary>
    /// Применить снимок позиций и ордеров (UI-поток). Строки обновляются на месте:
    /// стоп-лосс подтянули — в ячейке меняется текст, таблица не перерисовывается.
    /// </summary>
    public void Update(AccountState st)
    {
        var a = st.Account;
        Currency = a.Currency;
        Balance = Services.Fmt.Money(a.Balance);
        Equity = Services.Fmt.Money(a.Equity);
        Margin = Services.Fmt.Money(a.Margin);
        FreeMargin = Services.Fmt.Money(a.FreeMargin);
        // Formatted with invariant culture so the decimal separator does not depend on the system
        // locale; a null level shows a dash.
        MarginLevel = a.MarginLevel is { } ml
            ? ml.ToString("0.00", CultureInfo.InvariantCulture) + "%" : "—";
        Profit = Services.Fmt.MoneySigned(a.Floating);
        ProfitUp = a.Floating > 0;
        ProfitDown = a.Floating < 0;
        Stale = st.Stale;

        // Таблица позиций — live-данные, по времени открытия.
        var positions = st.Positions
            .OrderBy(p => p.OpenTime)
            .Select(p =>
            {
                var digits = Digits(p.Symbol);
                // A missing profit counts as 0 only for the up and down flags; the cell itself
                // shows a dash.
                var pr = p.Profit ?? 0m;
                return new PositionRow(
                    p.Symbol,
                    p.Id.ToString(CultureInfo.InvariantCulture),
                    Services.Fmt.Time(p.OpenTime),
                    p.Side,
                    p.Side == "buy",
                    Services.Fmt.Lots(p.Lots),
                    Services.Fmt.PriceOf(p.OpenPrice, digits),
                    Services.Fmt.PriceOrDash(p.Sl, digits),
                    Services.Fmt.PriceOrDash(p.Tp, digits),
                    p.Price is { } cp ? Services.Fmt.PriceOf(cp, digits) : "—",
                    Services.Fmt.Money(p.Commission),
                    Services.Fmt.Money(p.Swap),
                    p.Profit is null ? "—" : Services.Fmt.Money(pr),
                    pr > 0,
                    pr < 0,
                    p);
            })
            .ToList();
        // Replacing a row clears the list's selection, so the same position is selected again.
        var selected = SelectedPosition?.Ticket;
        Sync(Positions, positions);
        SelectedPosition = Positions.FirstOrDefault(p => p.Ticket == selected);

        var orders = st.Orders
            .OrderBy(o => o.CreatedAt)
            .Select(o =>
            {
                var digits = Digits(o.Symbol);
                return new OrderRow(
                    o.Symbol,
                    o.Id.ToString(CultureInfo.InvariantCulture),
                    Services.Fmt.Time(o.CreatedAt),
                    o.Type.Replace('_', ' '),
                    Services.Fmt.Lots(o.Lots),
                    Services.Fmt.PriceOf(o.Price, digits),
                    Services.Fmt.PriceOrDash(o.Sl, digits),
                    Services.Fmt.PriceOrDash(o.Tp, digits),
                    o.Expiry is { } e ? Services.Fmt.Time(e) : "GTC",
                    o);
            })
            .ToList();
        Sync(Orders, orders);

        // P3.3 net exposure (task 13.4): открытые позиции, свёрнутые по символам.
        var inv = CultureInfo.InvariantCulture;
        // Ordinal ordering keeps the row order stable across snapshots, so Sync replaces only the
        // rows whose content changed.
        _exposureAll = st.Positions.GroupBy(p => p.Symbol).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Sides other than "buy" or "sell" still count in the total trade count but add no
                // lots on either side.
                var buys = g.Where(p => p.Side == "buy").ToList();
                var sells = g.Where(p => p.Side == "sell").ToList();
                var buyLots = buys.Sum(p => p.Lots);
                var sellLots = sells.Sum(p => p.Lots);
                var net = buyLots - sellLots;
                var pr = g.Sum(p => p.Profit ?? 0m);
                // One position with unknown profit makes the symbol total unknown. The sum above
                // treats that position as 0 only for the sign and the status text, and both are
                // suppressed when the total is unknown.
                var unknown = g.Any(p => p.Profit is null);
                // Средняя цена по нетто-объёму; при нулевом нетто — прочерк.
                var wap = net == 0 ? "—" : Services.Fmt.PriceOf(
                    (buys.Sum(p => p.Lots * p.OpenPrice) - sells.Sum(p => p.Lots * p.OpenPrice)) / net,
                    Digits(g.Key));
                return new ExposureRow(
                    g.Key,
                    g.Count().ToString(inv),
                    buys.Count.ToString(inv),
                    sells.Count.ToString(inv),
                    Services.Fmt.Lots(buyLots), Services.Fmt.Lots(sellLots),
                    Services.Fmt.Lots(Math.Abs(net)),
                    net > 0 ? "long" : net < 0 ? "short" : "flat",
                    net > 0, net < 0,
                    wap,
                    unknown ? "—" : Services.Fmt.Money(pr),
                    !unknown && pr > 0, !unknown && pr < 0,
                    StatusOf(pr, unknown));
            })
            .ToList();
        // As with positions, the selected symbol is selected again after its row is replaced.
        var selectedNet = SelectedExposure?.Symbol;
        // Filtering always works from the full _exposureAll, so changing the filter never loses
        // rows. HasExposure follows the full set rather than the filtered one.
        Sync(Exposure, FilterNet());
        SelectedExposure = Exposure.FirstOrDefault(r => r.Symbol == selectedNet);
        HasExposure = _exposureAll.Count > 0;
        // Агрегатная строка: сводка по ВСЕМ позициям, без зависимости от фильтра.
        var lon = st.Positions.Count(p => p.Side == "buy");
        var shorts = st.Positions.Count(p => p.Side == "sell");
        var agg = st.Positions.Sum(p => p.Profit ?? 0m);
        var aggUnknown = st.Positions.Any(p => p.Profit is null);
        NetTotalTrades = $"{lon} long · {shorts} short";
        // The total is shown only when every profit is known and at least one position exists.
        // Otherwise it is a dash, and the up and down flags stay false.
        NetTotalProfit = !aggUnknown && st.Positions.Count > 0 ? Services.Fmt.MoneySigned(agg) : "—";
        NetTotalStatus = st.Positions.Count > 0 ? StatusOf(agg, aggUnknown) : "";
        NetTotalUp = !aggUnknown && agg > 0;
        NetTotalDown = !aggUnknown && agg < 0;
        HasOrders = Orders.Count > 0;
        // Заголовок вкладки Trade — с числом позиций и ордеров (task 5.7 сводка).
        HasPositions = Positions.Count > 0;
        // The count in the header is positions plus orders; with none, the header is the plain
        // title.
        TradeTabHeader = Positions.Count + Orders.Count > 0
            ? Services.Loc.F("Trade ({0})", Positions.Count + Orders.Count) : Services.Loc.T("Trade");
    }

    /// <summary>Журнал: новые записи добавляются в начало; история до 500 строк (DoD 5.6).</summary>
    private long _journalSeen;

    public void UpdateJournal(IReadOnlyList<JournalEntry> entries)
    {
        foreach (var e in entries)
        {
            // Entries with a Seq at or below the last one seen are skipped, so the same batch can
            // be delivered again without duplicates. Seq is assumed to rise within a batch; an
            // out-of-order lower Seq is dropped.
            if (e.Seq <= _journalSeen)
            {
                continue;
            }
            var row = new JournalRow(
                Services.Fmt.Time(e.Time), e.Source, e.Message,
                e.Level == JournalLevel.Warning, e.Level == JournalLevel.Error);
            // Each newer entry goes to the front, so a batch in ascending Seq ends up
            // newest-first.
            _journalAll.Insert(0, row);
            if (Passes(row))     // фильтр уровня и текста (DoD 5.6)
            {
                Journal.Insert(0, row);
            }
            _journalSeen = e.Seq;
        }
        // The cap is applied after the whole batch, so a batch of 600 new entries keeps only the
        // 500 newest.
        while (_journalAll.Count > 500)     // ограничение истории в памяти (DoD 5.6)
        {
            // The oldest entry sits at the end of both lists, because new rows are inserted at
            // index 0. It is removed from Journal only if it is also Journal's last row, which
            // holds when it passed the filter, since Journal keeps the same order as _journalAll.
            var last = _journalAll[^1];
            _journalAll.RemoveAt(_journalAll.Count - 1);
            if (Journal.Count > 0 && ReferenceEquals(Journal[^1], last))
            {
                Journal.RemoveAt(Journal.Count - 1);
            }
        }
        JournalCountText = Journal.Count == _journalAll.Count
            ? $"{_journalAll.Count} messages"
            : $"{Journal.Count} of {_journalAll.Count} messages";
    }

    /// <summary>
    /// Patches the collection in place: an index whose row is unchanged by Equals is left alone, a
    /// changed row is replaced at the same index, extra rows are appended and the surplus is
    /// trimmed from the end. A bound grid therefore sees item replacements rather than a Reset.
    /// This relies on the row types having value equality; with reference equality every snapshot
    /// would replace every row.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, List<T> rows)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (i < target.Count)
            {
                if (!Equals(target[i], rows[i]))
                {
                    target[i] = rows[i];
                }
            }
            else
            {
                target.Add(rows[i]);
            }
        }
        // Trims from the end so the indexes matched above stay valid. An empty snapshot clears the
        // collection.
        while (target.Count > rows.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }
}
