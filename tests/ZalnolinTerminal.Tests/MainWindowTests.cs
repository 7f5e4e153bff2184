using Avalonia.Headless.XUnit;
using Xunit;

namespace Zalnolin.Terminal.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void OpensOnTheSampleSessionWithItsChartsQuotesAndAccount()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        Assert.Equal(["EURUSD", "XAUUSD"], vm.Charts.Select(c => c.Symbol.Name));
        TestApp.Until(window, () => vm.Charts.All(c => c.Model.Series is { Count: > 0 })
                                    && vm.MarketWatch.VisibleRows.All(r => r.BidText != "—")
                                    && vm.Toolbox.Positions.Count == 4);
        Assert.Equal("Trade (5)", vm.Toolbox.TradeTabHeader);
        Assert.StartsWith("800017", vm.WindowTitle);
        window.Close();
    }
}
