using Avalonia.Controls;
using Avalonia.Input;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

/// <summary>
/// Market Watch panel: one row per symbol with bid/ask, spread and daily change.
/// Double-click opens a chart.
/// </summary>
public partial class MarketWatchView : UserControl
{
    public MarketWatchView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when a row is selected and the view model is set; double-tapping empty list
        // space with no selection does nothing.
        if (DataContext is MarketWatchViewModel vm && vm.SelectedRow is { } row)
            vm.OpenChartCommand.Execute(row);
    }
}
