/*
 * Edits one open position or one pending order through text fields for stop loss, take profit,
 * order price, expiry and close volume, showing live bid, ask and profit alongside. Each public
 * constructor chains to the private one, which stores the session, clock and current quote, then
 * fills the fields for its own case and calls Init. Every input change, quote and account update
 * funnels into Revalidate, which sets per-field errors and the CanModify, CanClose and CanDelete
 * flags. The commands re-check those flags, then hand the request to RunAsync, which moves State
 * from Editing to Sending to Done and turns the outcome into a result tone and text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels.Trading;

// Le panneau de transformation : on touche aux prix et aux dates d'une
// position ou d'un ordre jusqu'a en envoyer le resultat.
public sealed partial class TradeEditViewModel : ObservableObject, ILiveQuoteTarget
{
    /// <summary>
    /// Raised only by the Close command.
    /// </summary>
    public event System.Action? CloseRequested;

    private readonly TerminalSession _session;
    private readonly TimeProvider _time;
    /// <summary>
    /// Exactly one of _position and _order is set, because each public constructor assigns one;
    /// IsPosition, Title, Ticket and the `!` uses further down rely on this.
    /// </summary>
    private readonly PositionDto? _position;
    private readonly PendingOrderDto? _order;
    /// <summary>
    /// Latest quote for this symbol; replaced by OnQuote and read by RefreshPrices and Revalidate,
    /// so stop checks always use the newest bid and ask.
    /// </summary>
    private QuoteSlot _quote;

    public TradeEditViewModel(
        TerminalSession session, SymbolInfo symbol, PositionDto position,
        TimeProvider? time = null) : this(session, symbol, time)
    {
        _position = position;
        // Any side text other than "buy" is treated as Sell.
        Side = position.Side == "buy" ? OrderSide.Buy : OrderSide.Sell;
        // Backing fields are written directly so the change handlers don't run Revalidate before
        // the object is fully set up; Init runs it once at the end.
        _slText = Level(position.Sl);
        _tpText = Level(position.Tp);
        // The close volume starts at the full position size, so Close closes everything unless the
        // user edits it.
        _closeVolumeText = Fmt.Lots(position.Lots);
        Heading = $"{(Side == OrderSide.Buy ? "Buy" : "Sell")} {Fmt.Lots(position.Lots)} {symbol.Name}";
        SubHeading = $"Position #{position.Id} · opened at {Fmt.PriceOf(position.OpenPrice, symbol.Digits)} · {Fmt.Time(position.OpenTime)}";
        Init();
    }

    public TradeEditViewModel(
        TerminalSession session, SymbolInfo symbol, PendingOrderDto order,
        TimeProvider? time = null) : this(session, symbol, time)
    {
        _order = order;
        // The side comes from the parsed order kind rather than from a separate field.
        Kind = TradeRules.ParseWire(order.Type);
        Side = TradeRules.SideOf(Kind);
        _priceText = Fmt.PriceOf(order.Price, symbol.Digits);
        _slText = Level(order.Sl);
        _tpText = Level(order.Tp);
        // Only "Good till cancelled" or "Specified" can come from a loaded order; "Today" is never
        // chosen here.
        _expiryIndex = order.Expiry is null ? (int)ExpiryChoice.GoodTillCancelled : (int)ExpiryChoice.Specified;
        _expiryText = order.Expiry is { } ms ? Fmt.ExpiryField(ms) : "";
        Heading = $"{TradeRules.KindText(Kind)} {Fmt.Lots(order.Lots)} {symbol.Name}";
        SubHeading = $"Order #{order.Id} · placed {Fmt.Time(order.CreatedAt)}";
        Init();
    }

    private TradeEditViewModel(TerminalSession session, SymbolInfo symbol, TimeProvider? time)
    {
        _session = session;
        // Every "now" used for expiry defaults and checks goes through _time.
        _time = time ?? TimeProvider.System;
        Symbol = symbol;
        // The starting quote is read from the session's quote store by symbol index.
        _quote = session.Quotes.Get(symbol.Index);
    }

    private void Init()
    {
        RefreshPrices();
        Revalidate();
    }

    // ------------------------------------------------------------------
    // Identite.

    public SymbolInfo Symbol { get; }
    public SymbolInfo QuoteSymbol => Symbol;
    public OrderSide Side { get; }
    public OrderKind Kind { get; }
    public bool IsPosition => _position is not null;
    public bool IsOrder => _order is not null;
    public bool IsBuy => Side == OrderSide.Buy;
    public string Heading { get; } = "";
    public string SubHeading { get; } = "";
    public string Title => IsPosition ? $"Position #{_position!.Id} · {Symbol.Name}"
                                      : $"Order #{_order!.Id} · {Symbol.Name}";
    public long Ticket => (_position?.Id ?? _order!.Id);

    /// <summary>
    /// ExpiryIndex is compared against (int)ExpiryChoice values, so this list's order has to match
    /// those values.
    /// </summary>
    public IReadOnlyList<string> ExpiryChoices { get; } =
        new[] { "Good till cancelled", "Today", "Specified" };

    /// <summary>
    /// Shows the bid for a buy position and the ask for a sell position, the price a close would
    /// use.
    /// </summary>
    public PriceDisplay ClosePrice { get; } = new();
    public PriceDisplay Bid { get; } = new();
    public PriceDisplay Ask { get; } = new();

    // ------------------------------------------------------------------
    // Saisie.

    [ObservableProperty] private string _slText = "";
    [ObservableProperty] private string _tpText = "";
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpirySpecified))]
    private int _expiryIndex;
    [ObservableProperty] private string _expiryText = "";
    [ObservableProperty] private string _closeVolumeText = "";
    [ObservableProperty] private string? _slError;
    [ObservableProperty] private string? _tpError;
    [ObservableProperty] private string? _priceError;
    [ObservableProperty] private string? _expiryError;
    [ObservableProperty] private string? _closeVolumeError;
    [ObservableProperty] private bool _canModify;
    [ObservableProperty] private bool _canClose;
    [ObservableProperty] private bool _canDelete;
    [ObservableProperty] private string _closeButtonText = "Close";
    [ObservableProperty] private string _profitText = "";
    [ObservableProperty] private bool _profitUp;
    [ObservableProperty] private bool _profitDown;

    public bool IsExpirySpecified => ExpiryIndex == (int)ExpiryChoice.Specified;

    /// <summary>
    /// Every field edit reruns the whole validation, because the stop checks and the Can flags
    /// depend on several fields at once.
    /// </summary>
    partial void OnSlTextChanged(string value) => Revalidate();
    partial void OnTpTextChanged(string value) => Revalidate();
    partial void OnPriceTextChanged(string value) => Revalidate();
    partial void OnExpiryIndexChanged(int value)
    {
        // A default is filled in only when the field is empty, so text the user already typed is
        // kept.
        if (value == (int)ExpiryChoice.Specified && string.IsNullOrWhiteSpace(ExpiryText))
            ExpiryText = Fmt.ExpiryField(_time.GetUtcNow().AddDays(1).ToUnixTimeMilliseconds() / 60000 * 60000);
        Revalidate();
    }

    partial void OnExpiryTextChanged(string value) => Revalidate();
    partial void OnCloseVolumeTextChanged(string value) => Revalidate();

    // ------------------------------------------------------------------
    // Envoi et suivi.

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsSending), nameof(IsDone))]
    private TicketState _state = TicketState.Editing;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSuccess), nameof(IsRefused), nameof(IsUnknown))]
    private ResultTone _resultTone;

    public bool IsEditing => State == TicketState.Editing;
    public bool IsSending => State == TicketState.Sending;
    public bool IsDone => State == TicketState.Done;
    public bool IsSuccess => ResultTone == ResultTone.Success;
    public bool IsRefused => ResultTone == ResultTone.Refused;
    public bool IsUnknown => ResultTone == ResultTone.Unknown;

    public TradeOutcome? LastOutcome { get; private set; }

    /// <summary>
    /// Finds this position by Id in the account snapshot; a listed position with no profit value
    /// leaves the display unchanged.
    /// </summary>
    public void OnAccount(IReadOnlyList<PositionDto> positions)
    {
        if (_position is null) return;
        var live = positions.FirstOrDefault(x => x.Id == _position.Id);
        if (live?.Profit is { } profit)
        {
            ProfitText = Fmt.MoneySigned(profit);
            ProfitUp = profit > 0;
            ProfitDown = profit < 0;
        }
        else if (live is null && State == TicketState.Editing)
        {
            ProfitText = "closed";
            ProfitUp = ProfitDown = false;
        }
    }

    public void OnQuote(QuoteSlot q)
    {
        // Quotes for other symbols and quotes equal to the stored one are ignored; any other quote
        // triggers a refresh and revalidation.
        if (q.Index != Symbol.Index || q == _quote) return;
        _quote = q;
        RefreshPrices();
        Revalidate();
    }

    private void RefreshPrices()
    {
        // Without a quote, bid and ask go to the displays as null.
        long? bid = _quote.HasQuote ? _quote.Bid : null;
        long? ask = _quote.HasQuote ? _quote.Ask : null;
        Bid.Set(bid, Symbol.Digits);
        Ask.Set(ask, Symbol.Digits);
        ClosePrice.Set(Side == OrderSide.Buy ? bid : ask, Symbol.Digits);
    }

    // ------------------------------------------------------------------
    // Validation. On dit pourquoi un bouton est grise, comme le terminal
    // desktop, plutot que d'attendre que le serveur refuse.

    public void Revalidate()
    {
        bool editing = State == TicketState.Editing;
        string tickMessage = $"Enter a price with up to {Symbol.Digits} decimals, or leave it empty.";

        // An empty field parses successfully as null (no level), which is why the order price
        // needs its own null check further down.
        bool slOk = TradeRules.TryParsePrice(SlText, Symbol.Digits, out var sl);
        bool tpOk = TradeRules.TryParsePrice(TpText, Symbol.Digits, out var tp);
        SlError = slOk ? null : tickMessage;
        TpError = tpOk ? null : tickMessage;
        // Errors are cleared on every run so a message from an earlier state can't linger.
        PriceError = ExpiryError = CloseVolumeError = null;

        if (_position is not null)
        {
            // Stop rules are checked only when both levels parse and a quote exists; otherwise the
            // parse errors stand alone.
            if (slOk && tpOk && _quote.HasQuote)
            {
                // Le prix a retenir pour les niveaux protecteurs : le bid
                // d'une position longue, l'ask d'une position courte.
                long closeAt = Side == OrderSide.Buy ? _quote.Bid : _quote.Ask;
                foreach (var e in TradeRules.CheckStops(Symbol, Side, closeAt, sl, tp))
                {
                    if (e.Field == TicketField.StopLoss)
                    {
                        // Only the first message per field is kept, and a parse error from above
                        // takes precedence.
                        if (SlError is null) SlError = e.Message;
                    }
                    else if (TpError is null) TpError = e.Message;
                }
            }

            // Compared in scaled points through Pts, so a stored level of 0 counts the same as an
            // empty field: Pts(0) and Pts(null) both give null.
            bool changed = sl != Pts(_position.Sl) || tp != Pts(_position.Tp);
            CanModify = editing && _quote.HasQuote && changed
                        && SlError is null && TpError is null;

            // Brought into the same 4-decimal scale as the volume TryParseLots returns, so the two
            // can be compared directly.
            long fullLots = Scaled.From(_position.Lots, 4);
            long volume;
            if (!TradeRules.TryParseLots(CloseVolumeText, out volume))
                CloseVolumeError = "Enter a volume in lots, up to 4 decimals.";
            else
                CloseVolumeError = TradeRules.CheckCloseVolume(Symbol, volume, fullLots)?.Message;

            CanClose = editing && _quote.HasQuote && CloseVolumeError is null;
            // A valid volume below the full size makes this a partial close, and the button names
            // both amounts.
            bool partly = CloseVolumeError is null && volume < fullLots;
            CloseButtonText = partly
                ? $"Close {Volume.FormatLots(volume)} of {Fmt.Lots(_position.Lots)} at {ClosePrice.Text}"
                : $"Close {Fmt.Lots(_position.Lots)} at {ClosePrice.Text}";
            // The rest of the method applies only to pending orders.
            return;
        }

        // Orders require a price: failed parsing and an empty field give the same error, and the
        // pending-price rule is checked only when a quote exists.
        if (!TradeRules.TryParsePrice(PriceText, Symbol.Digits, out var price) || price is null)
            PriceError = $"Enter the order price with up to {Symbol.Digits} decimals.";
        else if (_quote.HasQuote)
            PriceError = TradeRules.CheckPendingPrice(
                Symbol, Kind, price.Value, _quote.Bid, _quote.Ask)?.Message;

        // For an order, stops are checked against its entry price instead of the market.
        if (price is { } priceValue && PriceError is null && slOk && tpOk)
        {
            foreach (var e in TradeRules.CheckStops(Symbol, Side, priceValue, sl, tp))
            {
                if (e.Field == TicketField.StopLoss)
                {
                    if (SlError is null) SlError = e.Message;
                }
                else if (TpError is null) TpError = e.Message;
            }
        }

        // Only a specified expiry needs valid text; "Good till cancelled" and "Today" have none.
        if (ExpiryIndex == (int)ExpiryChoice.Specified)
        {
            if (!Fmt.TryParseExpiry(ExpiryText, out var ms))
                ExpiryError = "Use yyyy.mm.dd hh:mm (server time, UTC).";
            else if (ms <= _time.GetUtcNow().ToUnixTimeMilliseconds())
                ExpiryError = "The expiry must be in the future.";
        }

        // Modify is offered only if something differs from the stored order: price, either stop or
        // the expiry that ExpiryMs would send.
        CanModify = editing && _quote.HasQuote && price is not null
                    && PriceError is null && SlError is null && TpError is null && ExpiryError is null
                    && (price != Scaled.From(_order!.Price, Symbol.Digits)
                        || sl != Pts(_order.Sl) || tp != Pts(_order.Tp)
                        || ExpiryMs() != _order.Expiry);
        // Deleting needs no quote or valid input, only the editing state.
        CanDelete = editing;
    }

    /// <summary>
    /// "Today" means the last millisecond of the current UTC day: take the next UTC midnight in
    /// epoch milliseconds and subtract 1, so at any time that day it gives 23:59:59.999.
    /// "Specified" gives the parsed text or null, and "Good till cancelled" gives null.
    /// </summary>
    private long? ExpiryMs() => ExpiryIndex switch
    {
        (int)ExpiryChoice.Today => (_time.GetUtcNow().UtcDateTime.Date.AddDays(1) - System.DateTime.UnixEpoch).Ticks
                                   / System.TimeSpan.TicksPerMillisecond - 1,
        (int)ExpiryChoice.Specified => Fmt.TryParseExpiry(ExpiryText, out var ms) ? ms : null,
        _ => null
    };

    // ------------------------------------------------------------------
    // Commandes.

    [RelayCommand]
    private Task Modify()
    {
        // Revalidates first so the decision uses current input and quote, not a flag from an
        // earlier run.
        Revalidate();
        if (!CanModify) return Task.CompletedTask;
        // The parse results are ignored because Revalidate just confirmed that the fields parse.
        TradeRules.TryParsePrice(SlText, Symbol.Digits, out var sl);
        TradeRules.TryParsePrice(TpText, Symbol.Digits, out var tp);
        if (_position is not null)
            return RunAsync("Position modified",
                ct => _session.Orders.ModifyPositionAsync(Symbol, _position.Id, sl, tp, ct));

        TradeRules.TryParsePrice(PriceText, Symbol.Digits, out var price);
        // CanModify already required a non-null price, so price!.Value has a value here.
        return RunAsync("Order modified",
            ct => _session.Orders.ModifyOrderAsync(Symbol, _order!.Id, price!.Value, sl, tp, ExpiryMs(), ct));
    }

    [RelayCommand]
    private Task ClosePosition()
    {
        Revalidate();
        if (!CanClose || _position is null) return Task.CompletedTask;
        TradeRules.TryParseLots(CloseVolumeText, out var volume);
        // A volume equal to the full size is sent as null, meaning a full close; anything smaller
        // is a partial close.
        long? partial = volume == Scaled.From(_position.Lots, 4) ? null : volume;
        return RunAsync(partial is null ? "Position closed" : "Position partly closed",
            ct => _session.Orders.ClosePositionAsync(Symbol, _position.Id, partial, ct));
    }

    [RelayCommand]
    private Task Delete()
    {
        // CanDelete depends only on State, so no revalidation is needed first.
        if (_order is null || !CanDelete) return Task.CompletedTask;
        return RunAsync("Order deleted",
            ct => _session.Orders.CancelOrderAsync(Symbol, _order.Id, ct));
    }

    private async Task RunAsync(string doneTitle, System.Func<CancellationToken, Task<TradeOutcome>> send)
    {
        // A second command while sending or after completion does nothing.
        if (State != TicketState.Editing) return;
        State = TicketState.Sending;
        // All action buttons are turned off until the outcome arrives.
        CanModify = CanClose = CanDelete = false;

        // The send gets a default token, so it cannot be cancelled from here.
        var outcome = await send(default);
        LastOutcome = outcome;
        (ResultTone, ResultTitle) = outcome.Kind switch
        {
            TradeOutcomeKind.Done => (ResultTone.Success, doneTitle),
            TradeOutcomeKind.Rejected or TradeOutcomeKind.Ignored => (ResultTone.Refused, "Not accepted"),
            _ => (ResultTone.Unknown, "No answer from the server"),
        };
        ResultText = outcome.Message;
        // Nothing in this class moves State back to Editing, so each ticket sends at most one
        // request.
        State = TicketState.Done;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    /// <summary>
    /// Null or zero become an empty field, matching how Pts treats zero as no level.
    /// </summary>
    private string Level(decimal? v) =>
        v is null or 0 ? "" : Fmt.PriceOf(v.Value, Symbol.Digits);

    /// <summary>
    /// Null or zero become null so they compare equal to an empty parsed field; other values are
    /// scaled to the symbol's digits.
    /// </summary>
    private long? Pts(decimal? v) =>
        v is null or 0 ? null : (long?)Scaled.From(v.Value, Symbol.Digits);
}
