/*
 * Drives trading flows through the real windows over the sample session: the order ticket, the
 * edit window for orders and positions, one-click trading with its confirmations, chart-menu
 * orders and alerts, and the text prompt. Windows opened by view-model calls are found through
 * MainWindow.TradeWindows or OwnedWindows after pending dispatcher jobs have run. The local Click
 * helper runs jobs before and after each press, so bindings and handlers settle. BindingErrors
 * replaces Avalonia's Logger.Sink for the length of a using block, and two tests assert it caught
 * no binding warnings from their windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.App.Views;

namespace Zalnolin.Terminal.Tests;

/// <summary>The order ticket, the modify/close window, one-click and the chart menu, driven
/// through the real windows against the sample server.</summary>
public sealed class TradingTests
{
    [AvaloniaFact]
    public void TicketBuysAtMarketAndThePositionShowsInTheToolbox()
    {
        // Installed before the window opens, so warnings raised while the ticket window binds are
        // caught. Disposal restores the earlier sink.
        using var errors = new BindingErrors();
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        // Four sample positions show that the session has loaded before any order is placed.
        TestApp.Until(window, () => vm.Toolbox.Positions.Count == 4);

        vm.NewOrderCommand.Execute(null);
        // Shown runs dispatcher jobs first, so a window queued by the command is already listed.
        var w = Shown<OrderWindow>(window);
        var ticket = (OrderTicketViewModel)w.DataContext!;
        // Buy must be enabled and the margin shown in USD before clicking. Ask showing something
        // other than a dash confirms that a quote reached the ticket.
        TestApp.Until(window, () => ticket.CanBuy && ticket.MarginText.EndsWith("USD"));
        Assert.Equal("New order · EURUSD", w.Title);
        Assert.NotEqual("—", ticket.Ask.Text);
        Assert.EndsWith("USD per point", ticket.PointValueText);

        // The button is found by reference to BuyCommand, so whichever button is bound to it gets
        // clicked.
        Click(Button(w, ticket.BuyCommand));
        TestApp.Until(window, () => ticket.IsDone);
        // ResultText is the message xUnit reports if the order did not succeed.
        Assert.True(ticket.IsSuccess, ticket.ResultText);
        Assert.Equal("Order filled", ticket.ResultTitle);
        // The new position's Id from the outcome, as text, must appear among the toolbox tickets.
        var id = ticket.LastOutcome!.Result!.Position!.Id.ToString();
        TestApp.Until(window, () => vm.Toolbox.Positions.Any(p => p.Ticket == id));

        // Closing must drop the window from TradeWindows and the ticket from LiveTargets.
        Click(Button(w, ticket.CloseCommand));
        Assert.DoesNotContain(w, window.TradeWindows);
        Assert.DoesNotContain(ticket, vm.LiveTargets);
        Assert.Empty(errors.In<OrderWindow>());
        window.Close();
    }

    [AvaloniaFact]
    public void TicketCatchesAStopOnTheWrongSideAndShowsTheServersRefusal()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        TestApp.Until(window, () => vm.Toolbox.Positions.Count == 4);
        // OpenNewOrder returns the ticket view-model directly, without a lookup through the
        // window.
        var ticket = vm.OpenNewOrder();
        TestApp.Until(window, () => ticket.CanBuy);
        // The sent count is saved so the test can prove that the blocked placement below sends
        // nothing.
        var sent = vm.Session.Orders.Sent;

        // A stop loss above the market: wrong for a buy, right for a sell.
        ticket.SlText = ticket.Symbol.FormatPrice(ticket.Ask.Points!.Value + 500);
        Assert.False(ticket.CanBuy);
        Assert.True(ticket.CanSell);
        Assert.StartsWith("Buy is off: stop loss must be at or below", ticket.BuyNote);
        // A buy limit cannot take it either, and nothing goes out.
        ticket.Type = ticket.Types[1];
        // The limit price is 300 below the bid, yet the stop loss at ask plus 500 is above it. So
        // SlError is set, CanPlace is false, and PlaceCommand must leave Sent unchanged.
        ticket.PriceText = ticket.Symbol.FormatPrice(ticket.Bid.Points!.Value - 300);
        Assert.StartsWith("Stop loss must be at or below", ticket.SlError);
        Assert.False(ticket.CanPlace);
        ticket.PlaceCommand.Execute(null);
        Assert.Equal(sent, vm.Session.Orders.Sent);

        // 100 lots is a valid volume the account has no margin for: the server refuses it.
        ticket.Type = ticket.Types[0];
        ticket.SlText = "";
        // The stop loss is cleared, so margin is the only thing that can fail. The refusal texts
        // echo the volume with two decimals.
        ticket.VolumeText = "100";
        ticket.BuyCommand.Execute(null);
        TestApp.Until(window, () => ticket.IsDone);
        Assert.True(ticket.IsRefused);
        Assert.Equal("Order not accepted", ticket.ResultTitle);
        Assert.Equal("Not enough free margin.", ticket.ResultText);
        Assert.Equal("Buy 100.00 EURUSD. Nothing was opened.", ticket.ResultDetail);
        // NewOrderCommand returns the ticket to editing with Buy enabled again.
        ticket.NewOrderCommand.Execute(null);
        Assert.True(ticket.IsEditing && ticket.CanBuy);
        window.Close();
    }

    [AvaloniaFact]
    public void BuyLimitFromTheChartMenuIsPlacedModifiedAndDeleted()
    {
        using var errors = new BindingErrors();
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var tab = vm.Charts[0];
        // Waits for a bid on the chart's one-click panel and for the single pending sample order.
        TestApp.Until(window, () => tab.OneClick.Bid.Points != null && vm.Toolbox.Orders.Count == 1);
        var bid = tab.OneClick.Bid.Points!.Value;

        // The menu takes a price, while the bid is in points; dividing by 1e5 matches FormatPrice
        // here. For example, a bid of 108000 gives 107700 / 1e5 = 1.077.
        vm.PrepareChartMenu(tab, (bid - 300) / 1e5);
        var at = tab.Symbol.FormatPrice(bid - 300);
        // A click below the bid offers Buy limit and Sell stop at that price.
        Assert.Equal(("Buy limit " + at, "Sell stop " + at), (vm.MenuBuyText, vm.MenuSellText));
        // "buy" opens the ticket with the buy-limit type and the menu price already filled in.
        vm.OrderAtMenuPriceCommand.Execute("buy");
        var ticket = (OrderTicketViewModel)Shown<OrderWindow>(window).DataContext!;
        Assert.Equal(("Buy limit", at), (ticket.Type.Name, ticket.PriceText));
        ticket.PlaceCommand.Execute(null);
        TestApp.Until(window, () => ticket.IsDone);
        Assert.Equal("Order placed", ticket.ResultTitle);
        var id = ticket.LastOutcome!.Result!.Order!.Id.ToString();
        TestApp.Until(window, () => vm.Toolbox.Orders.Any(o => o.Ticket == id));

        // EditOrder returns the edit view-model and opens a TradeEditWindow. Its heading shows the
        // order's type, volume and symbol.
        var edit = vm.EditOrder(vm.Toolbox.Orders.Single(o => o.Ticket == id))!;
        var w = Shown<TradeEditWindow>(window);
        Assert.Equal("Buy limit 0.10 EURUSD", edit.Heading);
        var moved = tab.Symbol.FormatPrice(bid - 400);
        // The price moves 100 points further down, and after Modify the toolbox row must show it.
        edit.PriceText = moved;
        Click(w.FindControl<Button>("ModifyButton")!);
        TestApp.Until(window, () => edit.IsDone);
        Assert.Equal("Order modified", edit.ResultTitle);
        TestApp.Until(window, () => vm.Toolbox.Orders.Single(o => o.Ticket == id).Price == moved);
        edit.CloseCommand.Execute(null);

        // A fresh edit of the same order is opened, and its DeleteButton must remove the order
        // from the toolbox.
        edit = vm.EditOrder(vm.Toolbox.Orders.Single(o => o.Ticket == id))!;
        Click(Shown<TradeEditWindow>(window).FindControl<Button>("DeleteButton")!);
        TestApp.Until(window, () => edit.IsDone);
        Assert.Equal("Order deleted", edit.ResultTitle);
        TestApp.Until(window, () => vm.Toolbox.Orders.All(o => o.Ticket != id));

        // The menu's alert entry sets the alert on the same side of the market as the click.
        vm.PrepareChartMenu(tab, (bid - 300) / 1e5);
        // From a price below the bid, the alert goes to tab 3 with condition 1 and that price.
        vm.AlertAtMenuPriceCommand.Execute(null);
        Assert.Equal((3, 1, at), (vm.SelectedToolboxTab, vm.Alerts!.ConditionIndex, vm.Alerts.PriceText));
        Assert.Empty(errors.In<TradeEditWindow>());
        window.Close();
    }

    [AvaloniaFact]
    public void PositionGetsItsStopLossFromTheModifyWindowAndIsPartlyClosed()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        TestApp.Until(window, () => vm.Toolbox.Positions.Count == 4 && vm.Charts[0].OneClick.Bid.Points != null);
        // Single requires exactly one sample position on EURUSD.
        var row = vm.Toolbox.Positions.Single(p => p.Symbol == "EURUSD");

        var edit = vm.EditPosition(row)!;
        var w = Shown<TradeEditWindow>(window);
        var sl = edit.Symbol.FormatPrice(edit.Bid.Points!.Value - 500);
        // Typed into the window's own box, so the box's binding path is what reaches the model.
        w.FindControl<TextBox>("SlBox")!.Text = sl;
        Assert.Equal(sl, edit.SlText);
        Click(w.FindControl<Button>("ModifyButton")!);
        TestApp.Until(window, () => edit.IsDone);
        Assert.True(edit.IsSuccess, edit.ResultText);
        TestApp.Until(window, () => vm.Toolbox.Positions.Single(p => p.Ticket == row.Ticket).Sl == sl);
        edit.CloseCommand.Execute(null);

        edit = vm.EditPosition(vm.Toolbox.Positions.Single(p => p.Ticket == row.Ticket))!;
        w = Shown<TradeEditWindow>(window);
        // 0.60 exceeds the 0.50-lot position and sets CloseVolumeError. 0.20 is accepted, and 0.50
        // − 0.20 leaves 0.30 on the row.
        w.FindControl<TextBox>("CloseVolumeBox")!.Text = "0.60";
        Assert.Equal("The position is 0.50 lots.", edit.CloseVolumeError);
        w.FindControl<TextBox>("CloseVolumeBox")!.Text = "0.20";
        Assert.StartsWith("Close 0.20 of 0.50 at ", edit.CloseButtonText);
        Click(w.FindControl<Button>("CloseButton")!);
        TestApp.Until(window, () => edit.IsDone);
        Assert.Equal("Position partly closed", edit.ResultTitle);
        TestApp.Until(window, () => vm.Toolbox.Positions.Single(p => p.Ticket == row.Ticket).Volume == "0.30");
        window.Close();
    }

    [AvaloniaFact]
    public void OneClickOpensTheTicketWhileOffAndSellsAtOnceOnceConfirmed()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var panel = vm.Charts[0].OneClick;
        TestApp.Until(window, () => panel.CanTrade && vm.Toolbox.Positions.Count == 4);

        // While one-click is off, Sell only opens a ticket, which carries the panel's volume.
        panel.VolumeText = "0.30";
        panel.SellCommand.Execute(null);
        Assert.Equal("0.30", ((OrderTicketViewModel)Shown<OrderWindow>(window).DataContext!).VolumeText);

        // Deleting an order asks first, as a danger; cancelled, nothing is sent.
        var order = vm.Toolbox.Orders.Single();
        // The returned task completes once the dialog is answered; answered Cancel, the order
        // stays.
        var deleting = vm.CancelOrderQuick(order);
        var confirm = Confirm(window);
        Assert.True(confirm.FindControl<Button>("ConfirmButton")!.IsEffectivelyVisible);
        Click(Answer(confirm, false));
        TestApp.Until(window, () => deleting.IsCompleted);
        Assert.Single(vm.Toolbox.Orders);

        // Cancelling the one-click confirmation leaves it off; accepting turns it on.
        foreach (var accept in new[] { false, true })
        {
            // Not awaited, because the command finishes only when the dialog is answered below.
            _ = vm.ToggleOneClickCommand.ExecuteAsync(null);
            confirm = Confirm(window);
            Assert.Equal("One-click trading", confirm.Title);
            Click(Answer(confirm, accept));
            TestApp.Until(window, () => !window.OwnedWindows.OfType<ConfirmWindow>().Any());
            Assert.Equal(accept, vm.OneClickEnabled);
        }

        // With one-click on, a sell fills at once: a fifth position appears, a notice is posted,
        // and no trade window opens.
        var before = window.TradeWindows.Count;
        panel.SellCommand.Execute(null);
        TestApp.Until(window, () => vm.Toolbox.Positions.Count == 5);
        Assert.StartsWith("Sell 0.30 EURUSD filled at ", vm.Notice);
        Assert.Equal(before, window.TradeWindows.Count);

        // 100 lots is refused, and the refusal shows through Notice and NoticeRefused rather than
        // a window.
        panel.VolumeText = "100";
        panel.SellCommand.Execute(null);
        TestApp.Until(window, () => vm.NoticeRefused);
        Assert.Equal("Sell 100.00 EURUSD not accepted: Not enough free margin.", vm.Notice);

        // While on, a row's close and delete go out at once, with no window and no question.
        _ = vm.ClosePositionQuick(vm.Toolbox.Positions.Last());
        _ = vm.CancelOrderQuick(order);
        TestApp.Until(window, () => vm.Toolbox.Positions.Count == 4 && vm.Toolbox.Orders.Count == 0);
        Assert.Empty(window.OwnedWindows.OfType<ConfirmWindow>());
        Assert.Equal(before, window.TradeWindows.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void PromptReturnsTheTextOnOkAndNullOnCancel()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        foreach (var ok in new[] { true, false })
        {
            // Not awaited; the task completes when the prompt closes. OK returns the typed text
            // and Cancel returns null whatever was typed.
            var answer = window.AskTextAsync("Save profile", "Name", "old");
            TestApp.Until(window, () => window.OwnedWindows.OfType<PromptWindow>().Any());
            var prompt = window.OwnedWindows.OfType<PromptWindow>().Single();
            prompt.FindControl<TextBox>("Input")!.Text = "London";
            // Cancel is the first button with IsCancel set.
            Click(ok ? prompt.FindControl<Button>("OkButton")!
                     : prompt.GetVisualDescendants().OfType<Button>().First(b => b.IsCancel));
            TestApp.Until(window, () => answer.IsCompleted);
            Assert.Equal(ok ? "London" : null, answer.Result);
        }
        window.Close();
    }

    private static T Shown<T>(MainWindow main) where T : Window
    {
        // Queued jobs run first, so a window just opened is listed. Last takes the newest window
        // of the type.
        Dispatcher.UIThread.RunJobs();
        return main.TradeWindows.OfType<T>().Last();
    }

    private static ConfirmWindow Confirm(MainWindow main)
    {
        // The dialog appears asynchronously, so frames are pumped until it does. Single fails if
        // more than one is open.
        TestApp.Until(main, () => main.OwnedWindows.OfType<ConfirmWindow>().Any());
        return main.OwnedWindows.OfType<ConfirmWindow>().Single();
    }

    /// <summary>The confirm button the request's style shows, or Cancel.</summary>
    private static Button Answer(ConfirmWindow w, bool accept) =>
        w.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.IsCancel != accept);

    /// <summary>
    /// Matches by reference to the command object, so two buttons bound to it make Single throw.
    /// </summary>
    private static Button Button(Window w, object command) =>
        w.GetVisualDescendants().OfType<Button>().Single(b => ReferenceEquals(b.Command, command));

    /// <summary>A left click in the middle of the control, sent to its window.</summary>
    private static void Click(Control c)
    {
        // Running jobs before reading bounds lets layout and bindings settle. Running them again
        // after the click lets its handlers finish before the test checks results.
        Dispatcher.UIThread.RunJobs();
        var top = TopLevel.GetTopLevel(c)!;
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, MouseButton.Left);
        top.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Binding failures logged while it is installed, by the window they came from.</summary>
    private sealed class BindingErrors : ILogSink, IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the previous sink is saved before
        /// this object replaces it.
        /// </summary>
        private readonly ILogSink? _was = Logger.Sink;
        private readonly List<(object? Source, string Text)> _seen = [];
        public BindingErrors() => Logger.Sink = this;
        public void Dispose() => Logger.Sink = _was;

        /// <summary>
        /// An entry belongs to window T when its source is a logical element with T among itself or
        /// its logical ancestors. Other sources are never returned.
        /// </summary>
        public IEnumerable<string> In<T>() where T : Window => _seen
            .Where(e => e.Source is ILogical l && l.GetSelfAndLogicalAncestors().Any(a => a is T))
            .Select(e => e.Text);

        /// <summary>
        /// Only messages in the Binding area at Warning level or above are kept.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string template) =>
            Log(level, area, source, template, []);
        public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values)
        {
            // The template is stored unformatted, with the values joined by " | ".
            if (IsEnabled(level, area)) _seen.Add((source, template + " " + string.Join(" | ", values)));
        }
    }
}
