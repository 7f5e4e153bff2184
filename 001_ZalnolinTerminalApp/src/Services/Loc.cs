using System.Globalization;
using System.Text.Json;
using Avalonia.Markup.Xaml;

namespace Zalnolin.Terminal.App.Services;

/// <summary>One UI language the terminal ships.</summary>
public sealed record LanguageInfo(string Code, string NativeName, string EnglishName, bool RightToLeft);

/// <summary>A language's translations, keyed by the English text.</summary>
public sealed record LanguagePack(LanguageInfo Info, IReadOnlyDictionary<string, string> Strings);

/// <summary>
/// The UI language. The English text is the key: a string with no translation shows in English,
/// so a missing entry never shows a key name. Chosen once at start-up.
/// </summary>
public static class Loc
{
    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new("en", "English", "English", false),
        new("ar", "العربية", "Arabic", true),
    ];

    private static LanguagePack _current = new(Languages[0], new Dictionary<string, string>());

    public static string Current => _current.Info.Code;

    public static bool RightToLeft => _current.Info.RightToLeft;

    public static LanguageInfo? Info(string? code) => Languages.FirstOrDefault(l => l.Code == code);

    /// <summary>The language's dictionary, shipped in the App as Languages/&lt;code&gt;.json; English has none.</summary>
    public static LanguagePack? Load(string code)
    {
        if (Info(code) is not { } info) return null;
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Languages.{code}.json");
        var strings = stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        return new LanguagePack(info, strings ?? new Dictionary<string, string>());
    }

    /// <summary>An unknown or missing code means English.</summary>
    public static void Use(string? code) => _current = Load(code ?? "en") ?? Load("en")!;

    public static string T(string key) =>
        _current.Strings.TryGetValue(key, out var text) && text.Length > 0 ? text : key;

    public static string F(string format, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(format), args);
}

/// <summary><c>{svc:T 'English text'}</c>: the text in the UI language.</summary>
public sealed class TExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider? serviceProvider) => Loc.T(key);
}
