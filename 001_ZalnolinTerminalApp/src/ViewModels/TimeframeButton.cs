using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One radio button in the toolbar's row of periods — whether the active chart
/// sits at this timeframe.</summary>
public sealed partial class TimeframeButton : ObservableObject
{
    public TimeframeButton(Timeframe tf) => Timeframe = tf;
    public Timeframe Timeframe { get; }
    /// <summary>
    /// The label is worked out from the timeframe each time it is read, not stored.
    /// </summary>
    public string Label => Timeframes.Label(Timeframe);
    /// <summary>
    /// The generated IsChecked raises change notices, so the toolbar redraws when the active
    /// chart's period changes.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
}
