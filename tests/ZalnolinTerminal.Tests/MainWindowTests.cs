using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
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

    [AvaloniaFact]
    public void TheLowerLeftHeaderInFrontStaysLitWhenClickedAgain()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        vm.ShowDataWindow = true;
        window.CaptureRenderedFrame();
        var headers = window.GetVisualDescendants().OfType<ToggleButton>()
            .Where(b => b.Content is "Navigator" or "Data Window").ToList();
        foreach (var (clicked, front) in new[] { (0, 0), (1, 1), (1, 1), (0, 0) })
        {
            var at = headers[clicked].TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Assert.Equal(front, vm.LowerLeftTab);
            Assert.Equal([front == 0, front == 1], headers.Select(h => h.IsChecked == true));
        }
        window.Close();
    }
}
