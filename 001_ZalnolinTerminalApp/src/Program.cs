using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Velopack;

namespace Zalnolin.Terminal.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install, update and uninstall events arrive as command-line
        // invocations of the executable: this one ends them before any window exists.
        VelopackApp.Build().Run();
        // Reached only when the Velopack call above did not end the process.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
