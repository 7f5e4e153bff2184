/*
 * Exercises Market Watch and the Toolbox tabs (positions, exposure, history, alerts, journal) on a
 * freshly opened main window over the sample session, each test with its own temporary folder.
 * Each test first waits with TestApp.Until, which sleeps, runs dispatcher jobs and applies a
 * frame, until streamed data has arrived. It then drives the UI through simulated mouse clicks or
 * view-model commands and checks both the view-model state and what the views render.
 * CaptureRenderedFrame is called before controls are looked up, so that layout has run and list
 * containers exist with bounds the Click helper can translate into window coordinates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.App.Views;
using Zalnolin.Terminal.Charts;
using Xunit;

namespace Zalnolin.Terminal.Tests;

/// <summary>Market Watch and the Toolbox tabs on the sample session, driven through their views.</summary>
public sealed class ToolboxTests
{
    [AvaloniaFact]
    public void MarketWatchRowsFollowTheStreamAndOpenAChartOrATicket()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        // Single throws unless exactly one visible row is named GBPUSD, so the sample watch list
        // must contain it once.
        var row = vm.MarketWatch.VisibleRows.Single(r => r.Name == "GBPUSD");
        // The first wait needs any quote at all. The second needs the bid text to change, which
        // shows that the row follows the stream rather than holding one snapshot.
        TestApp.Until(window, () => row.BidText.Length > 0);
        var first = row.BidText;
        TestApp.Until(window, () => row.BidText != first);
        // Rendering a frame realises the list's containers, so ContainerFromItem below can return
        // one for the row.
        window.CaptureRenderedFrame();
        var item = View<MarketWatchView>(window).FindControl<ListBox>("Rows")!.ContainerFromItem(row)!;
        // Checks the rendered row, not just the view-model: some TextBlock inside the container
        // must show the current bid text.
        Assert.Contains(item.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == row.BidText);

        // Two clicks at the same point with no frames run between them. The next assertion expects
        // them to leave GBPUSD as the selected chart.
        Click(window, item);
        Click(window, item);
        Assert.Equal("GBPUSD", vm.SelectedChart!.Symbol.Name);
        // NewOrderCommand must open an order window owned by the main window whose ticket is for
        // the row just used.
        vm.MarketWatch.NewOrderCommand.Execute(null);
        Assert.Contains(window.OwnedWindows, w => w is OrderWindow { DataContext: OrderTicketViewModel { Symbol.Name: "GBPUSD" } });
        // With GBPUSD hidden, the footer counts 25 of the 26 symbols as visible and one as hidden.
        vm.MarketWatch.HideCommand.Execute(null);
        Assert.Equal("25 of 26 symbols · 1 hidden", vm.MarketWatch.Footer);
        // Choosing the set named Metals must leave only rows whose category is metals. Sets[0] is
        // restored before ShowAll, so the last footer check covers the full list with nothing
        // hidden.
        vm.MarketWatch.SelectedSet = vm.MarketWatch.Sets.Single(s => s.Name == "Metals");
        Assert.All(vm.MarketWatch.VisibleRows, r => Assert.Equal("metals", r.Symbol.Category));
        vm.MarketWatch.SelectedSet = vm.MarketWatch.Sets[0];
        vm.MarketWatch.ShowAllCommand.Execute(null);
        Assert.Equal("26 symbols", vm.MarketWatch.Footer);
        window.Close();
    }

    [AvaloniaFact]
    public void ANavigatorIndicatorGoesOnTheChartAndTheDataWindowShowsTheBarUnderThePointer()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var chart = vm.SelectedChart!;
        // Indicators are added only after the chart model has a Series with a positive Count, so
        // the wait guards against an empty chart.
        TestApp.Until(window, () => chart.Model.Series is { Count: > 0 });
        window.CaptureRenderedFrame();
        // The Navigator tree items exist only after the frame above has been rendered. This picks
        // the one whose node carries the SMA indicator.
        var sma = window.GetVisualDescendants().OfType<TreeViewItem>().First(i => i.DataContext is NavNode { Indicator: IndicatorKind.Sma });
        // A point 60,10 inside the item is translated into window coordinates. The two
        // press/release pairs must add exactly one SMA to this chart, since Assert.Single fails on
        // zero or several.
        var at = sma.TranslatePoint(new Point(60, 10), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.Equal(IndicatorKind.Sma, Assert.Single(chart.Model.Indicators).Kind);

        vm.ToggleDataWindowCommand.Execute(null);
        window.CaptureRenderedFrame();
        // More than one ChartView may be bound to this chart, so the filter keeps the visible one.
        // Single still fails if two visible views match.
        var view = window.GetVisualDescendants().OfType<ChartView>().Single(v => v.DataContext == chart && v.IsEffectivelyVisible);
        // The pointer moves to the view's centre and one Tick runs, so the chart sets HoverIndex.
        // That index picks the bar the data window must describe.
        window.MouseMove(view.TranslatePoint(new Point(view.Bounds.Width / 2, view.Bounds.Height / 2), window)!.Value);
        window.Ticker.Tick();
        var series = chart.Model.Series!;
        var bar = series.Bars[chart.Model.HoverIndex!.Value];
        // The first seven rows are the fixed bar fields in order, so Rows[5] is Close. It is
        // formatted with the series' Digits in the invariant culture: with Digits 5 the format is
        // "F5".
        Assert.Equal(["Date", "Time", "Open", "High", "Low", "Close", "Volume"], vm.DataWindow.Rows.Take(7).Select(r => r.Name));
        Assert.Equal(bar.Close.ToString("F" + series.Digits, System.Globalization.CultureInfo.InvariantCulture), vm.DataWindow.Rows[5].Value);
        // The SMA added above must contribute at least one row whose name starts with SMA.
        Assert.Contains(vm.DataWindow.Rows, r => r.Name.StartsWith("SMA"));
        window.Close();
    }

    [AvaloniaFact]
    public void APositionClosesFromItsMenuOrItsRowButtonWhileRowsAreReplacedAndTheHistoryReloads()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var box = vm.Toolbox;
        // Four open sample positions, plus some loaded deals, give baselines for the counts after
        // each close.
        TestApp.Until(window, () => box.Positions.Count == 4 && box.History.Deals.Count > 0);
        var deals = box.History.Deals.Count;
        // One-click is switched on, so the closes below go out without a confirmation dialog for
        // the test to answer.
        vm.OneClickEnabled = true;
        window.CaptureRenderedFrame();
        var list = View<ToolboxView>(window).FindControl<ListBox>("PositionsList")!;
        var first = box.Positions[0];
        // A right click on the first row selects it and opens its context menu. The wait then
        // requires Positions to replace its first item with a new object, so the menu and
        // selection must survive that row being replaced.
        Click(window, list.ContainerFromIndex(0)!, MouseButton.Right);
        TestApp.Until(window, () => !ReferenceEquals(box.Positions[0], first));
        Assert.True(list.ContextMenu!.IsOpen);
        // The row object has been replaced, so the selection is compared by Ticket rather than by
        // reference.
        Assert.Equal(first.Ticket, box.SelectedPosition?.Ticket);
        // The second MenuItem is raised with MenuItem.ClickEvent; the test treats that entry as
        // the close action.
        list.ContextMenu.Items.OfType<MenuItem>().ElementAt(1).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The close must remove one position and add one deal to the reloaded history. This wait
        // gets 10000 ms instead of the 5000 ms default.
        TestApp.Until(window, () => box.Positions.Count == 3 && box.History.Deals.Count == deals + 1, 10000);
        // The account snapshot itself must lack the closed position. The Id is compared as a
        // string because rows hold Ticket as text.
        Assert.DoesNotContain(vm.Session.Account.Current!.Positions, p => p.Id.ToString() == first.Ticket);

        window.CaptureRenderedFrame();
        var second = box.Positions[0];
        // Each row template has one button with class rowClose; Single fails if it shows none or
        // several.
        var close = list.ContainerFromIndex(0)!.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("rowClose"));
        var at = close.TranslatePoint(new Point(10, 10), window)!.Value;
        // The button is pressed, and the row is replaced before the release, so the click must
        // still complete while the container's item changes under the pointer.
        window.MouseDown(at, MouseButton.Left);
        TestApp.Until(window, () => !ReferenceEquals(box.Positions[0], second));
        window.MouseUp(at, MouseButton.Left);
        TestApp.Until(window, () => vm.Session.Account.Current!.Positions.Count == 2);
        // After both closes two positions remain, and the balance must no longer equal 10000.
        Assert.NotEqual(10000m, vm.Session.Account.Current!.Account.Balance);
        window.Close();
    }

    [AvaloniaFact]
    public void CloseNetClosesOneSymbolAndCloseAllTheRestAfterTheirConfirmations()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var box = vm.Toolbox;
        // Exposure is expected to group the sample positions into four symbol rows.
        TestApp.Until(window, () => box.Exposure.Count == 4);
        // Tab 1 is selected before the frame is captured, so its netClose buttons are realised and
        // can be found.
        vm.SelectedToolboxTab = 1;
        window.CaptureRenderedFrame();
        var toolbox = View<ToolboxView>(window);
        // This query runs lazily, each time Single is called on it, so it sees the buttons present
        // at that moment.
        var net = toolbox.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("netClose"));
        Click(window, net.Single(b => b.DataContext is ExposureRow { Symbol: "US30" }));
        // The confirmation dialog must be answered with its "Close US30" button before the US30
        // row and positions disappear.
        Confirm(window, "Close US30");
        TestApp.Until(window, () => box.Exposure.Count == 3);
        Assert.DoesNotContain(vm.Session.Account.Current!.Positions, p => p.Symbol == "US30");

        // Close all goes through its own confirmation. Afterwards no positions or exposure remain,
        // and the trade tab header is expected to read "Trade (1)".
        Click(window, toolbox.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Close all positions…"));
        Confirm(window, "Close all");
        TestApp.Until(window, () => vm.Session.Account.Current!.Positions.Count == 0 && !box.HasExposure);
        Assert.Equal("Trade (1)", box.TradeTabHeader);
        window.Close();
    }

    [AvaloniaFact]
    public void AHistoryPeriodReloadsAndExportsItsDeals()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var history = window.ViewModel!.Toolbox.History;
        // Tab 2 is selected so that the ClosedList checked later is realised when a frame is
        // rendered.
        window.ViewModel.SelectedToolboxTab = 2;
        TestApp.Until(window, () => history.Deals.Count > 0 && !history.IsLoading);
        // Each PeriodIndex change reloads the deals, and completion is awaited through IsLoading.
        // Period 5 must hold more deals than period 0.
        history.PeriodIndex = 0;
        TestApp.Until(window, () => !history.IsLoading && history.PeriodText.Length > 0);
        var today = history.Deals.Count;
        history.PeriodIndex = 5;
        TestApp.Until(window, () => !history.IsLoading && history.Deals.Count > today);
        // ViewIndex 1 lists closed positions. The sample gives 24, and after a render the
        // ClosedList control must show the same count.
        history.ViewIndex = 1;
        Assert.Equal(24, history.Positions.Count);
        window.CaptureRenderedFrame();
        Assert.Equal(24, View<ToolboxView>(window).FindControl<ListBox>("ClosedList")!.ItemCount);

        history.ViewIndex = 0;
        // Lines are split on CRLF with empty entries dropped: one header line plus one line per
        // deal. Each non-balance deal must appear with its ticket and symbol as adjacent
        // comma-separated fields.
        var lines = history.ExportCsv().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(history.Deals.Count + 1, lines.Length);
        Assert.All(history.Deals.Where(d => !d.IsBalance), d => Assert.Contains(lines, l => l.Contains("," + d.Ticket + "," + d.Symbol + ",")));
        // The file name begins with the argument passed in, placed as shown.
        Assert.StartsWith("history-800017-deals-all-", history.ExportFileName("800017"));
        window.Close();
    }

    [AvaloniaFact]
    public void AnAlertBelowTheBidFiresIsSavedAndSwitchesBackOn()
    {
        // The folder is kept so that a second window over the same stores can read the saved alert
        // back.
        var folder = TestApp.TempFolder();
        var window = TestApp.OpenMain(folder);
        var vm = window.ViewModel!;
        var alerts = vm.Alerts!;
        // NewAlertCommand must switch the Toolbox to tab 3.
        vm.NewAlertCommand.Execute(null);
        Assert.Equal(3, vm.SelectedToolboxTab);
        // The price below is derived from the bid, so the wait needs a form symbol that has a live
        // quote.
        TestApp.Until(window, () => alerts.NewSymbol is { } s && vm.Session.Quotes.Get(s.Index).HasQuote);
        alerts.ConditionIndex = 0;
        var symbol = alerts.NewSymbol!;
        // The alert price is set 200 below the current bid with condition 0. The notice check
        // later reads "bid at or above", so the alert fires on the next quote.
        alerts.PriceText = symbol.FormatPrice(vm.Session.Quotes.Get(symbol.Index).Bid - 200);
        window.CaptureRenderedFrame();
        Click(window, View<ToolboxView>(window).GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Add"));
        // Adding gives one alert. The wait then requires it to trigger, post the notice and write
        // a journal entry whose source is alert.
        Assert.Equal("1 alert", alerts.CountText);
        TestApp.Until(window, () => alerts.Rows[0].Triggered);
        Assert.StartsWith("Alert: " + symbol.Name + " bid at or above", vm.Notice);
        Assert.Contains(vm.Session.Journal.Snapshot(), e => e.Source == "alert");
        // A second main window on the same folder reloads the stores. The check requires its
        // single alert row to be Equal to the original row.
        var again = TestApp.OpenMain(folder);
        Assert.Equal(alerts.Rows[0], Assert.Single(again.ViewModel!.Alerts!.Rows));
        again.Close();

        window.CaptureRenderedFrame();
        // Switch on turns the alert back on, so Active is true again.
        Click(window, View<ToolboxView>(window).GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Switch on"));
        Assert.True(alerts.Rows[0].Active);
        window.Close();
    }

    [AvaloniaFact]
    public void TheJournalCopiesTheLinesItShows()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var toolbox = window.ViewModel!.Toolbox;
        window.ViewModel.SelectedToolboxTab = 4;
        // At least two journal lines must exist so that the filter below actually hides something.
        TestApp.Until(window, () => toolbox.Journal.Count >= 2);
        toolbox.JournalFilter = "signed in";
        // The "signed in" filter must leave exactly one visible line.
        var shown = Assert.Single(toolbox.Journal);
        window.CaptureRenderedFrame();
        Click(window, View<ToolboxView>(window).GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Copy all"));
        string? copied = null;
        // The clipboard is polled through Until, assigning copied inside the condition. .Result
        // blocks on each read.
        TestApp.Until(window, () => (copied = window.Clipboard!.GetTextAsync().Result) is not null);
        // Copy all copies only the filtered lines, so the clipboard holds just the one shown.
        Assert.Equal(shown.Line, copied);
        window.Close();
    }

    /// <summary>
    /// Takes the first descendant of the type found in the visual tree; later instances are
    /// ignored.
    /// </summary>
    private static T View<T>(Window window) where T : Control => window.GetVisualDescendants().OfType<T>().First();

    /// <summary>A click in the middle of the control, as the mouse gives it.</summary>
    private static void Click(TopLevel top, Control c, MouseButton button = MouseButton.Left)
    {
        // Takes the control's centre in top-level coordinates. TranslatePoint gives null when the
        // two share no visual tree, and .Value then throws.
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, button);
        top.MouseUp(at, button);
    }

    /// <summary>Answers the confirmation window the action opened with its confirm button.</summary>
    private static void Confirm(MainWindow window, string confirmText)
    {
        // The dialog opens asynchronously, so frames are pumped until one is owned. Single then
        // fails if two are open.
        TestApp.Until(window, () => window.OwnedWindows.OfType<ConfirmWindow>().Any());
        var dialog = window.OwnedWindows.OfType<ConfirmWindow>().Single();
        // Rendering the dialog lays out its buttons. Only a visible button whose string content
        // equals confirmText is clicked.
        dialog.CaptureRenderedFrame();
        Click(dialog, dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && b.Content as string == confirmText));
    }
}
