using Avalonia.Platform;
using Avalonia.Styling;
using Zalnolin.Terminal.Charts;
using SkiaSharp;

namespace Zalnolin.Terminal.App.Controls;

/// <summary>
/// Bridge from the Avalonia <see cref="ThemeVariant"/> to the chart
/// engine's <see cref="ChartTheme"/>: maps the light/dark preset palettes and loads
/// the bundled Inter face as the chart typeface. Lives in the app (UI) project so the
/// chart engine itself stays Avalonia-free.
/// </summary>
public static class ChartThemes
{
    /// <summary>The built-in theme matching an Avalonia theme variant, used to keep charts legible and consistent with the shell theme.</summary>
    public static ChartTheme For(ThemeVariant v) =>
        v == ThemeVariant.Light ? LightTheme.Value : DarkTheme.Value;

    /// <summary>
    /// Both faces load together on first access to either theme, so a chart never pairs a bundled
    /// regular face with a fallback bold one from a separate attempt.
    /// </summary>
    private static readonly Lazy<(SKTypeface Regular, SKTypeface Bold)> Fonts = new(() =>
        (Load("Inter-Regular.ttf"), Load("Inter-SemiBold.ttf")));

    /// <summary>
    /// Each theme is built once and reused for every chart, so callers share one ChartTheme
    /// instance per variant.
    /// </summary>
    private static readonly Lazy<ChartTheme> DarkTheme = new(() =>
        ChartTheme.FromPalette("dark", ZalnolinPalette.Dark, dark: true, Fonts.Value.Item1, Fonts.Value.Item2));

    /// <summary>
    /// Any variant other than Light, including Default or a custom one, resolves to the dark theme.
    /// </summary>
    private static readonly Lazy<ChartTheme> LightTheme = new(() =>
        ChartTheme.FromPalette("light", ZalnolinPalette.Light, dark: false, Fonts.Value.Item1, Fonts.Value.Item2));

    /// <summary>Load a bundled Inter face from the Avalonia.Fonts.Inter assets, falling back to the system default typeface if absent.</summary>
    private static SKTypeface Load(string file)
    {
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/" + file));
            // A stream that opens but holds no readable font yields null, which also falls back to
            // the default face.
            return SKTypeface.FromStream(s) ?? SKTypeface.Default;
        }
        catch (Exception ex) when (ex is FileNotFoundException or InvalidOperationException)
        {
            // Only a missing asset or a failed asset lookup falls back; any other exception still
            // propagates out of the lazy initialiser.
            return SKTypeface.Default;
        }
    }
}
