/*
 * Drives the chart control inside the headless main window with simulated wheel, drag, click and
 * key input, then checks the chart model, the view model and the sample session for the effect.
 * Open waits until the selected chart has bars and trade lines, and Drawn renders a frame before
 * looking up the visible ChartView of a tab, so it has to run again after any layout change such
 * as tiling or adding a pane. At turns view coordinates into window coordinates, because input is
 * delivered to the window. Each test opens its own temporary folder and closes the window at the
 * end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.App.Views;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Tests;

/// <summary>The chart control inside the real main window, driven by pointer and keys.</summary>
public sealed class ChartViewTests
{
    /// <summary>
    /// Passed with the intermediate moves of a drag so that they arrive as moves with the left
    /// button held.
    /// </summary>
    private const RawInputModifiers Left = RawInputModifiers.LeftMouseButton;

    /// <summary>The main window with the selected chart loaded, its trade lines in and drawn once.</summary>
    private static (MainWindow Window, ChartTabViewModel Tab, ChartView View) Open(string folder)
    {
        var window = TestApp.OpenMain(folder);
        var tab = window.ViewModel!.SelectedChart!;
        // Bars and trade lines arrive asynchronously, so the chart is polled until both exist;
        // tests that drag trade lines need them present.
        TestApp.Until(window, () => tab.Model.Series is { Count: > 0 } && tab.Model.TradeLines.Count > 0);
        return (window, tab, Drawn(window, tab));
    }

    private static ChartView Drawn(MainWindow window, ChartTabViewModel tab)
    {
        // Rendering a frame first gives the view its bounds and plot area; Single fails if no
        // visible view, or more than one, is bound to the tab.
        window.CaptureRenderedFrame();
        return window.GetVisualDescendants().OfType<ChartView>()
            .Single(v => ReferenceEquals(v.DataContext, tab) && v.IsEffectivelyVisible);
    }

    // A point of the view in window coordinates, where the pointer input goes.
    private static Point At(ChartView view, double x, double y) => view.TranslatePoint(new Point(x, y), view.GetVisualRoot() as Visual)!.Value;

    /// <summary>
    /// The pointer hovers first, is pressed, then moves in five equal steps before release. For
    /// example, from x 50 to x 900 it passes 220, 390, 560, 730 and 900. The final frame makes
    /// later PriceAt and PlotRight calls see the dropped state.
    /// </summary>
    private static void Drag(MainWindow window, Point from, Point to)
    {
        window.MouseMove(from);
        window.MouseDown(from, MouseButton.Left);
        for (var i = 1; i <= 5; i++)
            window.MouseMove(from + (to - from) * i / 5, Left);
        window.MouseUp(to, MouseButton.Left);
        window.CaptureRenderedFrame();
    }

    [AvaloniaFact]
    public void WheelZoomsAndADragScrollsBackIntoOlderBarsLoadedNearTheLeftEdge()
    {
        var (window, tab, view) = Open(TestApp.TempFolder());
        var m = tab.Model;
        double spacing = m.BarSpacing;
        window.MouseWheel(At(view, 300, 200), new Vector(0, 1));
        // One wheel notch up zooms in by a factor of 1.2, compared to six decimals.
        Assert.Equal(spacing * 1.2, m.BarSpacing, 6);

        int bars = m.Series!.Count;
        double offset = m.RightOffset;
        // At most ten full-width drags to the right, stopping as soon as the model reports that
        // older history is needed at the plot's right edge.
        for (var i = 0; i < 10 && !m.NeedsOlderHistory(view.PlotRight!.Value); i++)
            Drag(window, At(view, 50, 200), At(view, view.Bounds.Width - 100, 200));
        Assert.True(m.RightOffset < offset, "dragging right brings earlier bars in");
        // Older bars load asynchronously, so the series is polled until it has grown.
        TestApp.Until(window, () => m.Series.Count > bars);

        // End scrolls back to the newest bars with the default right margin.
        window.KeyPress(Key.End, RawInputModifiers.None);
        Assert.Equal(ChartModel.DefaultRightMargin, m.RightOffset);
        window.Close();
    }

    [AvaloniaFact]
    public void ATrendLineDrawnWithTheToolIsSavedAndComesBackOnANewChartOfTheSymbol()
    {
        var (window, tab, view) = Open(TestApp.TempFolder());
        var vm = window.ViewModel!;
        vm.SetDrawToolCommand.Execute(ObjectKind.TrendLine);
        window.KeyPress(Key.Escape, RawInputModifiers.None); // Esc puts the tool down
        Assert.Null(vm.DrawTool);
        // The tool is picked again after Esc so that the drag below draws a line.
        vm.SetDrawToolCommand.Execute(ObjectKind.TrendLine);
        Drag(window, At(view, 200, 150), At(view, 500, 250));
        var line = Assert.Single(tab.Model.Objects);
        Assert.Equal(ObjectKind.TrendLine, line.Kind);
        Assert.Null(vm.DrawTool); // the tool is put down after one object

        // Grabbing the body moves the whole line; the drop is what is saved.
        Drag(window, At(view, 350, 200), At(view, 350, 260));
        var moved = Assert.Single(tab.Model.Objects);
        // Screen y grows downward, so a 60 px downward drag lowers both end prices.
        Assert.True(moved.A.Price < line.A.Price && moved.B.Price < line.B.Price);
        // Another timeframe of the same symbol must show the moved line, which shows that the drop
        // was saved per symbol.
        var again = vm.OpenChart("EURUSD", Timeframe.H4)!;
        Assert.Equal(moved, Assert.Single(again.Model.Objects));

        // Delete removes the selected line, for the next chart too.
        vm.SelectedChart = tab;
        window.CaptureRenderedFrame();
        window.KeyPress(Key.Delete, RawInputModifiers.None);
        Assert.Empty(tab.Model.Objects);
        Assert.Empty(vm.OpenChart("EURUSD", Timeframe.H4)!.Model.Objects);
        window.Close();
    }

    [AvaloniaFact]
    public void DraggingTheEntryAndThenTheSlLineModifiesThePositionOnTheSampleServer()
    {
        var (window, tab, view) = Open(TestApp.TempFolder());
        var vm = window.ViewModel!;
        vm.OneClickEnabled = true; // no confirmation
        Point Level(double price) // where the chart, as last drawn, shows a price
        {
            // The prices at y 0 and y 100 fix the linear scale: with p0 1.09 and p1 1.08, a price
            // of 1.085 maps to y = 100 × (−0.005)/(−0.01) = 50.
            double p0 = view.PriceAt(new Point(0, 0))!.Value, p1 = view.PriceAt(new Point(0, 100))!.Value;
            return At(view, 300, 100 * (price - p0) / (p1 - p0));
        }
        // The ticket is read again on each call rather than captured once.
        long Id() => tab.Model.TradeLines.First(l => l.Kind == TradeLineKind.Entry).Ticket;
        decimal? Sl() => vm.Session.Account.Current!.Positions.Single(p => p.Id == Id()).Sl;

        // The entry line dropped below a buy's entry becomes its stop loss.
        var entry = tab.Model.TradeLines.First(l => l.Kind == TradeLineKind.Entry);
        Drag(window, Level(entry.Price), Level(entry.Price) + new Point(0, 30));
        // The modification goes through the server, so both the position's stop loss and the new
        // stop-loss line are polled for.
        TestApp.Until(window, () => Sl() is not null && tab.Model.TradeLines.Any(l => l.Kind == TradeLineKind.StopLoss));
        var sl = tab.Model.TradeLines.First(l => l.Kind == TradeLineKind.StopLoss);
        Assert.Equal((double)Sl()!.Value, sl.Price, 6);

        window.CaptureRenderedFrame();
        // The stop-loss line is dragged a further 20 px down from where it is now drawn.
        var drop = Level(sl.Price) + new Point(0, 20);
        Drag(window, Level(sl.Price), drop);
        TestApp.Until(window, () => Sl() != (decimal)sl.Price);
        // Subtracting the view's origin turns the window point back into view coordinates; the
        // server's stop loss must equal the price at the drop to four decimals.
        Assert.Equal(view.PriceAt(drop - At(view, 0, 0))!.Value, (double)Sl()!.Value, 4);
        window.Close();
    }

    [AvaloniaFact]
    public void TilesGiveEachChartItsOwnViewAndTheCloseButtonsCloseTheirChart()
    {
        var (window, tab, _) = Open(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var gold = vm.Charts[1];
        TestApp.Until(window, () => gold.Model.Series is { Count: > 0 });
        // In tiled mode each chart has its own view, so Drawn looks up the second chart's view
        // again.
        vm.ToggleTiledCommand.Execute(null);
        var view = Drawn(window, gold);
        double spacing = gold.Model.BarSpacing, other = tab.Model.BarSpacing;
        // A notch down zooms out only the chart under the pointer; the other chart's spacing stays
        // the same.
        window.MouseWheel(At(view, 200, 100), new Vector(0, -1));
        Assert.True(gold.Model.BarSpacing < spacing);
        Assert.Equal(other, tab.Model.BarSpacing);

        // Presses and releases 5 px inside the first button of class tabClose found under the
        // given visual.
        void Close(Visual inside)
        {
            var close = inside.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("tabClose"));
            var at = close.TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        // The close button of the tile that holds the second chart's view.
        Close(view.GetVisualAncestors().OfType<Border>().First(b => b.Classes.Contains("tile")));
        Assert.Equal([tab], vm.Charts);

        // Back in tab mode, the single remaining tab's close button closes the last chart.
        vm.ToggleTiledCommand.Execute(null);
        window.CaptureRenderedFrame();
        Close(window.FindControl<TabControl>("ChartTabs")!.GetVisualDescendants().OfType<TabItem>().Single());
        Assert.Empty(vm.Charts);
        window.Close();
    }

    [AvaloniaFact]
    public void CtrlF4OnTheMiddleChartSelectsTheOneToItsRight()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        // A third chart is opened; the second chart is then selected, so it sits in the middle.
        var right = vm.OpenChart("GBPUSD", Timeframe.H1)!;
        vm.SelectedChart = vm.Charts[1];
        window.CaptureRenderedFrame();
        // Ctrl+F4 closes the selected chart, leaving two charts and selecting the one to its
        // right.
        window.KeyPress(Key.F4, RawInputModifiers.Control);
        Assert.Equal(2, vm.Charts.Count);
        Assert.Same(right, vm.SelectedChart);
        window.Close();
    }

    [AvaloniaFact]
    public void ARightClickOffersOrdersAtAPriceInThePricePaneButNotInAnIndicatorPane()
    {
        var (window, tab, _) = Open(TestApp.TempFolder());
        var vm = window.ViewModel!;
        // One-click ask points must exist before the context menu can offer a price.
        TestApp.Until(window, () => tab.OneClick.Ask.Points != null);
        vm.AddIndicatorCommand.Execute(IndicatorKind.Mfi);
        // Adding the MFI pane changes the layout, so the view is looked up and drawn again.
        var view = Drawn(window, tab);
        void RightClick(double y)
        {
            window.MouseDown(At(view, 300, y), MouseButton.Right);
            window.MouseUp(At(view, 300, y), MouseButton.Right);
        }
        RightClick(100);
        Assert.True(vm.HasMenuPrice);
        RightClick(view.Bounds.Height - 40); // in the MFI pane, above the time axis
        Assert.False(vm.HasMenuPrice);
        window.Close();
    }

    [AvaloniaFact]
    public void APictureOfTheChartLooksLikeTheScreen()
    {
        var (window, _, view) = Open(TestApp.TempFolder());
        window.ViewModel!.ShowTradePanel = false; // the panel lies over the chart, outside the view
        var screen = window.CaptureRenderedFrame()!;
        // The private static ChartPicture is reached through reflection and called with the view.
        var picture = (Avalonia.Media.Imaging.RenderTargetBitmap)typeof(MainWindow)
            .GetMethod("ChartPicture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [view])!;
        var dir = TestApp.TempFolder();
        // Both images are written as PNG and decoded with SkiaSharp so that their pixels can be
        // compared.
        screen.Save(Path.Combine(dir, "screen.png"));
        picture.Save(Path.Combine(dir, "picture.png"));
        using var a = SkiaSharp.SKBitmap.Decode(Path.Combine(dir, "screen.png"));
        using var b = SkiaSharp.SKBitmap.Decode(Path.Combine(dir, "picture.png"));
        var origin = At(view, 0, 0);
        // The picture must be exactly the size of the view.
        Assert.Equal(((int)view.Bounds.Width, (int)view.Bounds.Height), (b.Width, b.Height));
        int same = 0;
        // Each picture pixel is compared with the screen pixel shifted by the view's origin in the
        // window.
        for (var y = 0; y < b.Height; y++)
            for (var x = 0; x < b.Width; x++)
                if (a.GetPixel(x + (int)origin.X, y + (int)origin.Y) == b.GetPixel(x, y)) same++;
        // At least 99 % of the pixels must match exactly.
        Assert.True(same > 0.99 * b.Width * b.Height);
        window.Close();
    }
}
