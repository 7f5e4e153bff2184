/*
 * Drives the main window headlessly to check what outlives a close or is written to disk: the
 * saved workspace, chart templates, profiles, options with language and theme, and the indicator
 * list's validation. Most tests open the window over a fresh folder from TestApp.TempFolder, so
 * each store reads and writes only there, and reopening over the same folder shows what was kept.
 * State is changed through commands, key presses, clicks and menu paths. Press, Click and Choose
 * each drain the UI dispatcher afterwards so posted work has run before anything is asserted.
 * Theme and language apply to the whole process, so tests that change them set them back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.App.Views;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Tests;

/// <summary>Options, indicator list, shortcuts, language, theme, templates, profiles and the
/// saved workspace, through the main window and the stores in a folder of the test's own.</summary>
public sealed class WorkspaceTests
{
    /// <summary>Answers the main window's modal prompts: the names queued, and yes or no.</summary>
    private sealed class Answers : ITradeDialogs
    {
        /// <summary>
        /// AskTextAsync dequeues one name per prompt in order, so enqueue one name before each
        /// save-as; an empty queue makes Dequeue throw.
        /// </summary>
        public Queue<string?> Names { get; } = new();
        /// <summary>
        /// Every ConfirmAsync returns this value; the profile test sets it false to see a delete
        /// turned down.
        /// </summary>
        public bool Yes { get; set; } = true;
        /// <summary>
        /// While Answers is the window's Dialogs, these show calls open nothing.
        /// </summary>
        public void ShowOrder(OrderTicketViewModel vm) { }
        public void ShowEdit(TradeEditViewModel vm) { }
        public Task<bool> ConfirmAsync(ConfirmRequest request) => Task.FromResult(Yes);
        public void ShowIndicators(IndicatorListViewModel vm) { }
        public Task<string?> AskTextAsync(string title, string label, string initial) => Task.FromResult(Names.Dequeue());
        public void ShowShortcuts(IReadOnlyList<Shortcut> shortcuts) { }
    }

    private static void Press(Window w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        // The key goes through the window's input handling, so its key bindings fire as for a real
        // key; RunJobs then runs the work they posted.
        w.KeyPress(key, mods, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Window w, string name)
    {
        var c = w.FindControl<Control>(name)!;
        // Aims 8 px in from the left edge at half the control's height, in window coordinates, so
        // the press lands inside even a narrow control; the ! throws if the point cannot be
        // translated.
        var at = c.TranslatePoint(new Point(8, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens the main menu along the headers given and returns the last entry, as a
    /// click on each would.</summary>
    private static MenuItem Menu(Window w, params string[] path)
    {
        // The window must hold exactly one Menu; top-level items are matched by their full header
        // text, access-key underscore included, such as "_Charts".
        var item = w.GetVisualDescendants().OfType<Avalonia.Controls.Menu>().Single().Items.OfType<MenuItem>()
            .Single(m => (string?)m.Header == path[0]);
        foreach (var header in path.Skip(1))
        {
            // Submenu containers exist only after the item is open and the dispatcher has run;
            // OfType keeps only MenuItem containers.
            item.Open();
            Dispatcher.UIThread.RunJobs();
            item = Enumerable.Range(0, item.ItemCount).Select(i => item.ContainerFromIndex(i)).OfType<MenuItem>()
                .Single(m => (string?)m.Header == header);
        }
        return item;
    }

    private static void Choose(Window w, params string[] path)
    {
        var item = Menu(w, path);
        // Runs the entry's command with its own parameter instead of clicking, so "Apply
        // template", "default" passes the template for "default".
        item.Command!.Execute(item.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void TheWorkspaceIsSavedOnCloseAndRestoredAtTheNextStart()
    {
        var folder = TestApp.TempFolder();
        var window = TestApp.OpenMain(folder);
        var vm = window.ViewModel!;
        // Id 7 is what the restored chart's single object must carry after reopening.
        vm.Charts[0].Model.AddObject(new ChartObject(7, ObjectKind.HorizontalLine, new(0, 1.08), new(0, 1.08), default, 2));
        vm.SelectedChart = vm.Charts[1];
        vm.AddIndicatorCommand.Execute(IndicatorKind.Rsi);
        Press(window, Key.F, RawInputModifiers.Control);   // crosshair off
        Press(window, Key.T, RawInputModifiers.Control);   // Toolbox closed
        vm.SetThemeCommand.Execute("dark");
        vm.ToggleSoundsCommand.Execute(null);
        vm.SelectedToolboxTab = 2;
        // Closing is what writes the workspace, so the reopen below must see every change made
        // above.
        window.Close();

        var again = TestApp.OpenMain(folder);
        var back = again.ViewModel!;
        try
        {
            // Both charts come back in their order, and the second stays selected as set before
            // closing.
            Assert.Equal(["EURUSD · H1", "XAUUSD · M15"], back.Charts.Select(c => c.Header));
            Assert.Same(back.Charts[1], back.SelectedChart);
            Assert.Equal(7, Assert.Single(back.Charts[0].Model.Objects).Id);
            Assert.Equal(IndicatorKind.Rsi, Assert.Single(back.Charts[1].Model.Indicators).Kind);
            // The first chart's type was not changed before closing, so Bars is expected back
            // unchanged.
            Assert.Equal(ChartType.Bars, back.Charts[0].ChartType);
            Assert.Equal("dark", back.Theme);
            // The theme lands on Application.Current for the whole process, which is why the
            // finally block sets it back to "system".
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            Assert.False(back.SoundsOn);
            Assert.False(back.CrosshairOn);
            Assert.False(back.ShowToolbox);
            Assert.Equal(2, back.SelectedToolboxTab);
        }
        finally { back.Theme = "system"; again.Close(); }
    }

    [AvaloniaFact]
    public async Task TemplatesAndProfilesAreSavedAppliedAndDeleted()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        var answers = new Answers();
        vm.Dialogs = answers;

        // A template saved from one chart gives another chart its look; "default" is what a new chart opens with.
        vm.AddIndicatorCommand.Execute(IndicatorKind.Bollinger);
        // Line and Bollinger go onto the selected first chart, so the template saved next holds
        // both.
        vm.SetChartTypeCommand.Execute(ChartType.Line);
        answers.Names.Enqueue("default");
        // The save prompt takes its name, "default", from the queue.
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.Equal(["default"], vm.Templates);
        vm.SelectedChart = vm.Charts[1];
        Choose(window, "_Charts", "Template", "Apply template", "default");
        Assert.Equal(IndicatorKind.Bollinger, Assert.Single(vm.Charts[1].Model.Indicators).Kind);
        Assert.True(vm.IsLine);
        // A chart opened while a "default" template exists starts with that template's type and
        // indicator.
        var fresh = vm.OpenChart("GBPUSD", Timeframe.H1)!;
        Assert.Equal(ChartType.Line, fresh.ChartType);
        Assert.Single(fresh.Model.Indicators);

        // A name that could leave the templates folder is refused and nothing is written.
        answers.Names.Enqueue("../up");
        // "../up" would resolve outside the templates folder, so the list stays as it was and the
        // notice says nothing was saved.
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.Equal(["default"], vm.Templates);
        Assert.Contains("Nothing was saved", vm.Notice);
        Choose(window, "_Charts", "Template", "Delete template", "default");
        Assert.Empty(vm.Templates);
        // With "default" deleted, a new chart opens with no indicator.
        Assert.Null(vm.OpenChart("USDJPY", Timeframe.H1)!.Model.Indicators.FirstOrDefault());

        // Profiles: the one being left is saved over itself when another is loaded.
        answers.Names.Enqueue("Four");
        // Four charts are open here (two at start plus GBPUSD and USDJPY), so "Four" holds four.
        await vm.SaveProfileAsCommand.ExecuteAsync(null);
        vm.CloseChartCommand.Execute(fresh);
        answers.Names.Enqueue("Three");
        // After GBPUSD closes, "Three" holds three charts and becomes the current profile.
        await vm.SaveProfileAsCommand.ExecuteAsync(null);
        Assert.Equal(["Four", "Three"], vm.Profiles);
        // Leaves two charts open but unsaved; loading "Four" next saves "Three" over itself with
        // these two.
        vm.CloseActiveChartCommand.Execute(null);
        Choose(window, "_Tools", "Load profile", "Four");
        // "Four" brings back its four charts and becomes current.
        Assert.Equal(4, vm.Charts.Count);
        Assert.Equal("Profile: Four", vm.ProfileText);
        Choose(window, "_Window", "Windows", "XAUUSD · M15");
        Assert.Same(vm.Charts[1], vm.SelectedChart);
        Choose(window, "_Tools", "Load profile", "Three");
        // Two charts, not three, because leaving "Three" earlier wrote its two-chart state over
        // it.
        Assert.Equal(2, vm.Charts.Count);

        // A no to the confirmation keeps "Four", so both profiles remain.
        answers.Yes = false;
        Choose(window, "_Tools", "Delete profile", "Four");
        Assert.Equal(2, vm.Profiles.Count);
        answers.Yes = true;
        // Deleting the profile in use leaves no current profile.
        Choose(window, "_Tools", "Delete profile", "Three");
        Assert.Equal(["Four"], vm.Profiles);
        Assert.Null(vm.CurrentProfile);
        window.Close();
    }

    [AvaloniaFact]
    public void OptionsSwitchTheThemeAndSaveTheLanguageForTheNextStart()
    {
        var folder = TestApp.TempFolder();
        var window = TestApp.OpenMain(folder);
        var vm = window.ViewModel!;
        // Ctrl+O opens options as one of the window's TradeWindows, where it is found.
        Press(window, Key.O, RawInputModifiers.Control);
        var options = window.TradeWindows.OfType<OptionsWindow>().Single();
        // The first chart view shows whether the theme reaches controls, not only the view model.
        var chart = window.GetVisualDescendants().OfType<Zalnolin.Terminal.App.Controls.ChartView>().First();

        Click(options, "OptDark");
        Assert.Equal("dark", vm.Theme);
        Assert.Equal(ThemeVariant.Dark, chart.ActualThemeVariant);
        Click(options, "OptLight");
        Assert.Equal(ThemeVariant.Light, chart.ActualThemeVariant);
        Click(options, "OptSounds");
        Assert.False(vm.SoundsOn);
        Assert.False(Menu(window, "_Help", "Broker website").IsVisible);   // the sample server gives no links

        // The language is stored for the next start; this run stays in English.
        options.FindControl<ComboBox>("OptLanguage")!.SelectedItem = vm.LanguageItems.Single(i => i.Code == "ar");
        // The choice is written to the settings at once, while this run keeps its current
        // language.
        Assert.Equal("ar", new SettingsStore(folder).LoadLanguage());
        Assert.Equal("en", Loc.Current);
        Assert.Equal("ar", vm.ChosenLanguageItem!.Code);
        // An unknown code is not stored; the saved choice stays as it was.
        vm.SetLanguageCommand.Execute("xx");
        Assert.Equal("ar", new SettingsStore(folder).LoadLanguage());
        // The theme goes back to "system" before closing so the next start and later tests begin
        // from it.
        vm.Theme = "system";
        window.Close();

        // The next start, as App.OnFrameworkInitializationCompleted does it.
        Zalnolin.Terminal.App.App.UseLanguage(new SettingsStore(folder).LoadLanguage());
        try
        {
            // Opening after UseLanguage gives a window built with the stored language.
            var next = TestApp.OpenMain(folder);
            Dispatcher.UIThread.RunJobs();
            // The stored language mirrors the whole window.
            Assert.Equal(FlowDirection.RightToLeft, next.FlowDirection);
            var menu = next.GetVisualDescendants().OfType<MenuItem>().First();
            // The first menu header is compared with its translated text.
            Assert.Equal("_ملف", menu.Header);
            // Numbers keep reading left to right inside the mirrored window.
            var version = next.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == next.ViewModel!.VersionText);
            Assert.Equal(FlowDirection.LeftToRight, version.FlowDirection);
            // Charts are not mirrored: time still runs to the right.
            Assert.Equal(FlowDirection.LeftToRight, next.GetVisualDescendants().OfType<Zalnolin.Terminal.App.Controls.ChartView>().First().FlowDirection);
            // The finally block sets the language back to "en" so later tests build English
            // windows.
            next.Close();
        }
        finally { Zalnolin.Terminal.App.App.UseLanguage("en"); }
    }

    [AvaloniaFact]
    public void TheIndicatorListRefusesValuesOutOfRangeAndAppliesTheRest()
    {
        var window = TestApp.OpenMain(TestApp.TempFolder());
        var vm = window.ViewModel!;
        // MACD goes onto the selected chart; before keeps that record so a refused apply can be
        // shown to leave the same instance in place.
        vm.AddIndicatorCommand.Execute(IndicatorKind.Macd);
        var model = vm.SelectedChart!.Model;
        var before = model.Indicators[0];
        Press(window, Key.I, RawInputModifiers.Control);
        var list = (IndicatorListViewModel)window.TradeWindows.OfType<IndicatorsWindow>().Single().DataContext!;
        var fast = list.Params[0];

        // Each bad entry fails one check (range, whole number, number): the field gets its own
        // message, the list a shared one, and the indicator is not replaced.
        foreach (var (text, error) in new[] { ("0", "From 1 to"), ("12.5", "whole number"), ("x", "a number") })
        {
            fast.Text = text;
            list.ApplyChangesCommand.Execute(null);
            Assert.Contains(error, fast.Error);
            Assert.Equal("Fix the marked fields.", list.Error);
            Assert.Same(before, model.Indicators[0]);
        }
        // In range, but the kind's own rule still refuses it.
        fast.Text = "40";
        // 40 passes the range check, but MACD's own rule compares fast with slow and refuses it.
        list.ApplyChangesCommand.Execute(null);
        Assert.Equal("Fast EMA must be shorter than Slow EMA.", list.Error);
        Assert.Same(before, model.Indicators[0]);

        fast.Text = "9";
        list.PickColorCommand.Execute(3);
        list.ApplyChangesCommand.Execute(null);
        // Only P1 (9) and ColorIndex (3) change; the record's other values stay as they were.
        Assert.Equal(before with { P1 = 9, ColorIndex = 3 }, model.Indicators[0]);
        Assert.NotNull(list.Saved);
        // Defaults put the field text back to before.P1, the value the indicator was added with.
        list.DefaultsCommand.Execute(null);
        Assert.Equal(before.P1.ToString(), list.Params[0].Text);
        list.RemoveSelectedCommand.Execute(null);
        Assert.Empty(model.Indicators);
        Assert.True(list.IsEmpty);

        // F11 toggles full screen, so two presses return to Normal.
        Press(window, Key.F11);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Press(window, Key.F11);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Press(window, Key.F1);
        // F1 opens the shortcuts window, with one row per entry in MainViewModel.Shortcuts.
        Assert.Equal(MainViewModel.Shortcuts.Count, window.TradeWindows.OfType<ShortcutsWindow>().Single()
            .FindControl<ItemsControl>("List")!.ItemCount);
        window.Close();
    }

    [AvaloniaFact]
    public void TheStatusBarShowsTheVersionAndTheTooOldBannerAndAboutSaysUpdatesAreOff()
    {
        var folder = TestApp.TempFolder();
        // Setting MinClientVersion to 99.0 makes the sample server reject this build's version,
        // which shows the too-old banner; the banner prints it as 99.0.0.
        var (session, fake) = SessionFactory.Sample(null, new() { MinClientVersion = "99.0" });
        // Task.Run keeps LoginAsync off the UI thread, so GetResult does not wait on continuations
        // that would need the UI dispatcher this thread is blocking.
        Task.Run(() => session.LoginAsync(SessionFactory.SampleLogin, SessionFactory.SamplePassword)).GetAwaiter().GetResult();
        session.StartStream();
        // A server given two link URIs makes the Help menu offer the broker links.
        var server = new TradeServer("Tidegate-Sample", "", [], new Uri("https://broker.example/"), new Uri("https://portal.example/"));
        var vm = Zalnolin.Terminal.App.App.CreateMain(new SessionHandle(session, true, "Tidegate-Sample", fake) { Server = server }, null,
            new ChartObjectStore(folder), new WorkspaceStore(folder));
        vm.Updater = new VelopackUpdater(VelopackUpdater.FeedFromBuild()!);
        var window = new MainWindow(vm, startTimer: false, fitToScreen: false);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Only text that is effectively visible counts, so a banner that exists but is hidden
        // would not pass.
        var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains(vm.VersionText, shown);
        Assert.Contains(shown, t => t != null && t.StartsWith($"This terminal (version {vm.VersionText}) is older than the server accepts (99.0.0)."));

        // The broker's links are offered because this server gives them.
        Assert.True(Menu(window, "_Help", "Broker website").IsVisible);
        Assert.True(Menu(window, "_Help", "Client portal").IsVisible);

        // This build has no update feed, so the check and About both say updates are off.
        Choose(window, "_Help", "Check for updates");
        // With no update feed in this build, the check reports updates only work in an installed
        // copy.
        Assert.StartsWith("Updates work in a copy installed", vm.Notice);
        Choose(window, "_Help", "About");
        Assert.EndsWith("updates off in this copy", vm.Notice);
        window.Close();
    }
}
