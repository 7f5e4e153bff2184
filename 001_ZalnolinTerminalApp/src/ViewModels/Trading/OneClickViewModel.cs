using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Trading;
using Zalnolin.Terminal.Core.Units;

namespace Zalnolin.Terminal.App.ViewModels.Trading;

/// <summary>MT5-style one click chip: the price you would hit plus a volume editor and a direct,
/// ticket-free, confirmation-free market order.</summary>
public sealed partial class OneClickViewModel : ObservableObject
{
    public OneClickViewModel(SymbolInfo symbol)
    {
        Symbol = symbol;
        _volumeText = Volume.FormatLots(OrderTicketViewModel.DefaultVolume(symbol));
    }

    public SymbolInfo Symbol { get; }

    [ObservableProperty] private string _volumeText;
    [ObservableProperty] private bool _volumeBad;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTrade))] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTrade))] private bool _hasQuote;

    public PriceDisplay Bid { get; } = new();
    public PriceDisplay Ask { get; } = new();
    [ObservableProperty] private string _spreadText = "";

    public bool CanTrade => HasQuote && !IsBusy;

    /// <summary>
    /// Valid only when the text parses as lots and CheckVolume returns null, meaning no rule
    /// violation for this symbol.
    /// </summary>
    bool TryVolume(out long v)
        => TradeRules.TryParseLots(VolumeText, out v) && TradeRules.CheckVolume(Symbol, v) is null;

    public void OnQuote(QuoteSlot q)
    {
        HasQuote = q.HasQuote;
        Bid.Set(q.HasQuote ? q.Bid : null, Symbol.Digits);
        Ask.Set(q.HasQuote ? q.Ask : null, Symbol.Digits);
        // MT5 shows the spread in points next to the prices.
        SpreadText = q.HasQuote ? (q.Ask - q.Bid).ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <param name="side">direction hit from this box</param>
    /// <param name="volume">actual requested volume</param>
    /// <param name="points">the price the user saw while hitting</param>
    public event Action<OneClickViewModel, OrderSide, long, long>? Pressed;

    [RelayCommand] void Sell() => Press(OrderSide.Sell);
    [RelayCommand] void Buy() => Press(OrderSide.Buy);

    [RelayCommand] void VolumeUp() => Step(1);
    [RelayCommand] void VolumeDown() => Step(-1);

    /// <summary>Moves the manual quantity one step, kept within the symbol's volume limits.</summary>
    void Step(int dir)
    {
        // A step of zero or less is treated as 1 so the arrows always move the volume.
        long step = Math.Max(1, Symbol.VolumeStep);
        // One step is added, then the sum is rounded back toward where it came from, so an
        // off-step value lands on the next step, e.g. step 10, 23 up gives 30 and 20 up gives 30.
        long v = TradeRules.TryParseLots(VolumeText, out long cur)
            ? Volume.RoundToStep(cur + dir * step, step, dir > 0 ? Rounding.Down : Rounding.Up)
            : OrderTicketViewModel.DefaultVolume(Symbol);
        VolumeText = Volume.FormatLots(Math.Clamp(v, Symbol.MinVolume, Symbol.MaxVolume));
    }

    void Press(OrderSide side)
    {
        // When the press is rejected, VolumeBad is recomputed so a bad volume is flagged even if
        // the reason was only a missing quote or a busy state.
        if (!CanTrade || !TryVolume(out long v)) { VolumeBad = !TryVolume(out _); return; }
        // the price the user saw on the button they hit — a buy fills on the ask
        long? seen = side == OrderSide.Buy ? Ask.Points : Bid.Points;
        // A side with no displayed price sends nothing, so an order never goes out without a price
        // the user saw.
        if (seen is not long points) return;
        Pressed?.Invoke(this, side, v, points);
    }

    /// <summary>
    /// Re-validates on every keystroke so the bad-volume flag tracks the text.
    /// </summary>
    partial void OnVolumeTextChanged(string value) => VolumeBad = !TryVolume(out _);
}
