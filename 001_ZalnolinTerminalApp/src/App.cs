using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.Views;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App;

public partial class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    private Views.LoginWindow ShowLogin(
        IClassicDesktopStyleApplicationLifetime desktop,
        Views.MainWindow? replacing,
        ViewModels.SignInStart? start = null)
    {
        // The last server list fetched, shown at once — the feed below can only ever
        // refresh it, so the first screen costs no network.
        var cache = new ServerListCache(WorkspaceStore.DefaultRoot);
        var loginVm = new ViewModels.LoginViewModel(cache.Load(), start);

        // Ask the same feed for a newer list than the cached one. A failed request
        // leaves the cached list showing; only a read that worked refreshes it.
        if (ServerDirectory.FileNextTo(Services.VelopackUpdater.FeedFromBuild()) is { } listFile)
            _ = Task.Run(async () =>
            {
                // A client per refresh, disposed when the background task ends.
                using var http = new HttpClient();
                var fresh = await ServerDirectory.FetchAsync(http, listFile);
                if (fresh is null) return;
                cache.Save(fresh);
                // The list is handed to the view model on the UI thread, since the fetch finishes
                // on a pool thread.
                Dispatcher.UIThread.Post(() => loginVm.UseServerList(fresh));
            });

        // A listed server's "Fastest" entry: every access point is pinged, the quickest answers.
        loginVm.PickFastest = async server =>
        {
            using var http = new HttpClient();
            var pings = await Task.WhenAll(server.AccessPoints.Select(async a => (a, ms: await ServerDirectory.PingAsync(http, a.Address))));
            return pings.OrderBy(p => p.ms ?? int.MaxValue).First().a;
        };

        var login = new Views.LoginWindow { DataContext = loginVm };
        loginVm.SignedIn += handle =>
        {
            // The new main window opens before the login and the replaced window close, so a
            // window stays open throughout and OnLastWindowClose does not shut the app down.
            OpenMain(desktop, handle);
            login.Close();
            replacing?.Close();
        };
        return login;
    }

    private Views.MainWindow OpenMain(IClassicDesktopStyleApplicationLifetime desktop, SessionHandle handle)
    {
        var vm = CreateMain(handle);
        vm.Updater = new VelopackUpdater(VelopackUpdater.FeedFromBuild());
        _ = vm.CheckForUpdatesAsync(quiet: true);

        var main = new Views.MainWindow(vm);
        // Signing in again passes this window as the one to replace; it closes only after the new
        // session signs in.
        vm.SignInAgain = start => ShowOver(ShowLogin(desktop, main, start), main);
        desktop.MainWindow = main;
        main.Show();
        return main;
    }

    /// <summary>Keeps the sign-in screen over the main window while a second account connects —
    /// so if it never accepts, the working session is never torn down to find that out.</summary>
    private static void ShowOver(Window w, Window owner)
    {
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.Show(owner);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With OnLastWindowClose, closing the login window while the main window is still open
            // does not end the application.
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
            // The language is applied before the first window exists.
            UseLanguage(new SettingsStore().LoadLanguage());

            // The main window opens first; the login screen shows over it, or stands
            // alone as the main window when the main window could not be opened.
            Views.MainWindow? main = null;
            // A failure here leaves main null, so the login screen below becomes the main window
            // instead of an owned dialog.
            try { main = OpenMain(desktop, SessionFactory.StartSample()); }
            catch (Exception) { main = null; }

            var login = ShowLogin(desktop, main);
            if (main is null) desktop.MainWindow = login;
            else ShowOver(login, main);
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Under a right-to-left layout, a text with no right-to-left letters (a price, a
    // number) is set left to right with its alignment mirrored, so it keeps its side.
    // Checked on every Text change, restored when the text gains right-to-left letters.
    private sealed record Flip(bool HadLocal, Avalonia.Media.TextAlignment Alignment);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Avalonia.Controls.TextBlock, Flip> Flipped = new();

    // TextBlocks that are not loaded yet wait here and are checked once on their first Loaded.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Avalonia.Controls.TextBlock, object?> Waiting = new();

    private static void KeepNumbersLeftToRight(Avalonia.Controls.TextBlock t)
    {
        if (!Loc.RightToLeft) return;
        // TryAdd keeps a TextBlock that changes text several times before loading from subscribing
        // OnLoaded more than once.
        if (!t.IsLoaded) { if (Waiting.TryAdd(t, null)) t.Loaded += OnLoaded; return; }

        var leftToRightOnly = t.Text is { Length: > 0 } s && !HasRightToLeftLetters(s);
        // Nothing to do when the text's state already matches whether it is flipped: a text that
        // needs flipping and is already flipped, or needs none and is not, returns here. This
        // keeps repeated Text changes from flipping twice.
        if (leftToRightOnly == Flipped.TryGetValue(t, out var flip)) return;
        if (leftToRightOnly)
        {
            // The original alignment, and whether it was set locally, are kept so the restore can
            // put back a local value or clear it to fall back to styles.
            Flipped.Add(t, new(t.IsSet(Avalonia.Controls.TextBlock.TextAlignmentProperty), t.TextAlignment));
            t.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
            t.TextAlignment = t.TextAlignment switch
            {
                Avalonia.Media.TextAlignment.Right => Avalonia.Media.TextAlignment.Left,
                Avalonia.Media.TextAlignment.Left => Avalonia.Media.TextAlignment.Right,
                Avalonia.Media.TextAlignment.End => Avalonia.Media.TextAlignment.Start,
                Avalonia.Media.TextAlignment.Start => Avalonia.Media.TextAlignment.End,
                _ => t.TextAlignment,
            };
        }
        else
        {
            Flipped.Remove(t);
            t.ClearValue(Visual.FlowDirectionProperty);
            // flip is non-null here: this branch is reached only when TryGetValue found an entry.
            if (flip!.HadLocal) t.TextAlignment = flip.Alignment; else t.ClearValue(Avalonia.Controls.TextBlock.TextAlignmentProperty);
        }
    }

    private static void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var t = (Avalonia.Controls.TextBlock)sender!;
        // Unhooked at once so the check runs only on the first Loaded; later text changes arrive
        // through the Text handler.
        t.Loaded -= OnLoaded;
        Waiting.Remove(t);
        KeepNumbersLeftToRight(t);
    }

    // https://en.wikipedia.org/wiki/Right-to-left_script
    internal static bool HasRightToLeftLetters(string s) => s.Any(c =>
        (c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF));

    private static Style? _rtl;
    private static bool _numbersHooked;

    /// <summary>Loads the dictionary for the language and mirrors every window's layout
    /// to the right, or back to the left.</summary>
    public static void UseLanguage(string? code)
    {
        Loc.Use(code);
        // The class handler is registered once for the whole process; calling UseLanguage again,
        // even for a left-to-right language, never adds a second one.
        if (!_numbersHooked)
        {
            _numbersHooked = true;
            Avalonia.Controls.TextBlock.TextProperty.Changed.AddClassHandler<Avalonia.Controls.TextBlock>(
                (t, _) => KeepNumbersLeftToRight(t));
        }
        var all = Avalonia.Application.Current!.Styles;
        // The previous right-to-left style is taken out first, so switching languages never stacks
        // two styles and a left-to-right language ends with none.
        if (_rtl is not null) all.Remove(_rtl);
        _rtl = null;
        if (!Loc.RightToLeft) return;

        // FlowDirection set on every Window mirrors the layout of all its content by inheritance.
        _rtl = new Style(x => x.Is<Window>()) { Setters = { new Setter(Visual.FlowDirectionProperty, Avalonia.Media.FlowDirection.RightToLeft) } };
        all.Add(_rtl);
    }

    /// <summary>
    /// Rebuilds the charts and their drawings from the saved workspace; the defaults
    /// below are used only when no workspace can be restored.
    /// </summary>
    public static ViewModels.MainViewModel CreateMain(
        SessionHandle handle,
        TimeProvider? time = null,
        Services.ChartObjectStore? objects = null,
        Services.WorkspaceStore? workspace = null)
    {
        var vm = new ViewModels.MainViewModel(handle, time, objects ?? new ChartObjectStore(), workspace ?? new WorkspaceStore());
        if (OperatingSystem.IsWindows()) vm.Sounds = new WindowsSoundPlayer();
        if (vm.RestoreWorkspace()) return vm;

        // Used only when no workspace was restored. If an OpenChart adds no chart, the count check
        // below leaves the selection unset.
        vm.OpenChart("EURUSD", Timeframe.H1, Charts.ChartType.Bars);
        vm.OpenChart("XAUUSD", Timeframe.M15);
        if (vm.Charts.Count > 0) vm.SelectedChart = vm.Charts[0];
        return vm;
    }
}
