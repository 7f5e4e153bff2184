using Avalonia;
using Avalonia.Headless;
using Zalnolin.Terminal.App;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.App.Views;

[assembly: AvaloniaTestApplication(typeof(Zalnolin.Terminal.Tests.TestApp))]

namespace Zalnolin.Terminal.Tests;

/// <summary>The terminal's own App, drawn by Skia without a display.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();

    /// <summary>The main window as App.OpenMain builds it, on a fresh sample session whose
    /// stores write into a folder of the test's own.</summary>
    public static MainWindow OpenMain(string folder)
    {
        var vm = App.App.CreateMain(SessionFactory.StartSample(), null,
            new ChartObjectStore(folder), new WorkspaceStore(folder));
        vm.Settings = new SettingsStore(folder);
        var window = new MainWindow(vm, startTimer: false, fitToScreen: false);
        window.Show();
        return window;
    }

    /// <summary>Runs frames, as the ticker does, until the condition holds.</summary>
    public static void Until(MainWindow window, Func<bool> done, int ms = 5000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("condition not met");
            Thread.Sleep(20);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.ViewModel!.ApplyFrame();
        }
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("zalnolin-").FullName;
}
