/*
 * Stores each account's current workspace, price alerts and named profiles under a per-account
 * folder, and stores chart-look templates in one shared folder, all as JSON files. Every load
 * passes through Read, which accepts only a version-1 envelope under the size cap, and then
 * through Clean or CleanLook, which drop or clamp bad values so callers get usable data or null.
 * Every save goes through Write, which writes a temp file and then moves it over the target.
 * Profile and template names are checked by NameProblem before any disk access, and invalid names
 * fail without touching disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Alerts;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// Terminal charts, alarms, and local templates. Account-specific files are
/// kept in a folder named after the sanitized account key, while templates
/// stay shared on this computer.
/// </summary>
public sealed class WorkspaceStore(string? root = null)
{
    public const int MaxCharts = 32, MaxIndicators = 16, MaxNameLength = 40;
    /// <summary>The terminal's data folder on this computer; every store writes under it.</summary>
    public static string DefaultRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TidegatePro");
    /// <summary>
    /// A null root means the shared default folder, so stores built without arguments read and
    /// write the same files.
    /// </summary>
    private readonly string _root = root ?? DefaultRoot;

    /// <summary>
    /// Characters other than letters, digits, space, dash, dot and underscore in the account key
    /// become underscores, so a key such as "a/b" maps to the folder "a_b" and cannot reach outside
    /// the workspaces folder.
    /// </summary>
    private string AccountDir(string key) => Path.Combine(_root, "workspaces", Safe(key));
    private string ProfileDir(string key) => Path.Combine(AccountDir(key), "profiles");
    private string TemplateDir => Path.Combine(_root, "templates");

    /// <summary>
    /// Returns null for an acceptable name, otherwise a message for the user. The name is trimmed
    /// first, so "  Day 1 " passes and is checked as "Day 1".
    /// </summary>
    public static string? NameProblem(string? name)
    {
        string n = name?.Trim() ?? "";
        if (n.Length == 0)
            return "Enter a name.";
        if (n.Length > MaxNameLength)
            return $"Use at most {MaxNameLength} characters.";
        if (n.Any(c => !char.IsLetterOrDigit(c) && c is not ' ' and not '-' and not '.' and not '_') || n.StartsWith('.'))
            return "Use letters, digits, spaces, dots, dashes or underscores.";
        return null;
    }
    /// <summary>
    /// For a name that passes NameProblem, every character is already allowed, so this only trims
    /// and the file name equals the trimmed name.
    /// </summary>
    internal static string Safe(string s) => new string(s.Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_' ? ch : '_').ToArray())
        .Trim();

    // Workspace
    public Workspace? LoadCurrent(string key) => Clean(Read<Workspace>(Path.Combine(AccountDir(key), "current.json")));
    public bool SaveCurrent(string key, Workspace w) => Write(Path.Combine(AccountDir(key), "current.json"), w);

    // Account PriceAlerts
    public IReadOnlyList<PriceAlert> LoadAlerts(string key)
        => (Read<List<PriceAlert>>(Path.Combine(AccountDir(key), "alerts.json")) ?? [])
            .Where(a => a is { Symbol.Length: > 0 and <= MaxCharts, PricePoints: > 0 } && Enum.IsDefined(a.Condition))
            .GroupBy(a => a.Id).Select(g => g.First()).Take(200).ToList();
    /// <summary>
    /// The list is copied so the saved value is a concrete list, which the loader reads back as
    /// List&lt;PriceAlert&gt;.
    /// </summary>
    public bool SaveAlerts(string key, IReadOnlyList<PriceAlert> alerts) =>
        Write(Path.Combine(AccountDir(key), "alerts.json"), alerts.ToList());

    // Named profiles within an account namespace
    public IReadOnlyList<string> Profiles(string key) => Names(ProfileDir(key));
    /// <summary>
    /// An invalid name returns null without reading, the same as a missing or unreadable file.
    /// </summary>
    public Workspace? LoadProfile(string key, string name) => NameProblem(name) == null
        ? Clean(Read<Workspace>(Path.Combine(ProfileDir(key), Safe(name) + ".json"))) : null;
    public bool SaveProfile(string key, string name, Workspace w) => NameProblem(name) == null
        && Write(Path.Combine(ProfileDir(key), Safe(name) + ".json"), w);
    public bool DeleteProfile(string key, string name) => NameProblem(name) == null
        && Delete(Path.Combine(ProfileDir(key), Safe(name) + ".json"));

    // Templates — shared locally across accounts. A template holds a chart's
    // look, never its symbol.
    public IReadOnlyList<string> Templates() => Names(TemplateDir);
    public ChartLook? LoadTemplate(string name) => NameProblem(name) == null
        ? CleanLook(Read<ChartLook>(Path.Combine(TemplateDir, Safe(name) + ".json"))) : null;
    public bool SaveTemplate(string name, ChartLook look) => NameProblem(name) == null
        && Write(Path.Combine(TemplateDir, Safe(name) + ".json"), look);
    public bool DeleteTemplate(string name) => NameProblem(name) == null
        && Delete(Path.Combine(TemplateDir, Safe(name) + ".json"));

    /// <summary>
    /// Returns null when the file or its chart list is missing. Charts with an invalid timeframe or
    /// look are dropped, and at most MaxCharts are kept.
    /// </summary>
    private static Workspace? Clean(Workspace? w)
    {
        if (w?.Charts == null)
            return null;
        var charts = w.Charts
            .Where(c => c is { Symbol.Length: > 0 and <= MaxCharts } && Enum.IsDefined(c.Timeframe) && CleanLook(c.Look) != null)
            .Take(MaxCharts)
            .Select(c => c with { Look = CleanLook(c.Look) })
            .ToList();
        // Selected is clamped to the charts that survived, for example 7 with three charts becomes
        // 2, and 0 when none remain. A theme outside the three known values becomes null, and a
        // non-finite size becomes 0.
        return w with
        {
            Charts = charts,
            Selected = Math.Clamp(w.Selected, 0, Math.Max(0, charts.Count - 1)),
            ToolboxTab = Math.Clamp(w.ToolboxTab, 0, 4),
            Theme = w.Theme is "dark" or "light" or "system" ? w.Theme : null,
            Profile = NameProblem(w.Profile) == null ? w.Profile!.Trim() : null,
            Width = double.IsFinite(w.Width) ? Math.Clamp(w.Width, 0, 10000) : 0,
            Height = double.IsFinite(w.Height) ? Math.Clamp(w.Height, 0, 10000) : 0,
        };
    }

    /// <summary>
    /// Returns null when the chart type is not a defined enum value, which makes Clean drop that
    /// chart.
    /// </summary>
    private static ChartLook? CleanLook(ChartLook? l)
    {
        if (l == null || !Enum.IsDefined(l.Type))
            return null;
        var indicators = (l.Indicators ?? [])
            .Where(i => i != null && Enum.IsDefined(i.Kind) && InRange(i) && i.Problem() == null)
            .Take(MaxIndicators)
            .ToList();
        // A non-finite spacing falls back to 8, and finite values are clamped, so 100 becomes 64
        // and 1 becomes 1.5.
        double spacing = double.IsFinite(l.BarSpacing) ? Math.Clamp(l.BarSpacing, 1.5, 64) : 8;
        return l with { Indicators = indicators, BarSpacing = spacing };
    }

    /// <summary>
    /// Checks each parameter listed for the indicator's kind against its Min and Max, rejecting
    /// NaN, and requires a colour index from 0 to 63.
    /// </summary>
    private static bool InRange(IndicatorConfig c)
    {
        foreach (var param in IndicatorConfig.ParamsOf(c.Kind))
        {
            double value = param.Get(c);
            if (double.IsNaN(value) || value < param.Min || value > param.Max)
                return false;
        }
        return c.ColorIndex is >= 0 and < 64;
    }

    /// <summary>
    /// Lists the .json files whose base names pass NameProblem, sorted without regard to case. A
    /// missing folder or an I/O or access error gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Names(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return [];
            return [.. Directory.EnumerateFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>()
                .Where(n => NameProblem(n) == null).Order(StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Properties and enum values are written in camel case, and enums as strings rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>
    /// Every file wraps its value in this envelope. Read accepts only Version 1, so a file with any
    /// other version loads as null.
    /// </summary>
    private sealed record FileV1<T>(int Version, T Value);

    internal static T? Read<T>(string path) where T : class
    {
        try
        {
            // Keep a maxed workspace well below 1 MiB while refusing
            // accidentally enormous settings files.
            if (!File.Exists(path) || new FileInfo(path).Length > 1_000_000)
                return null;
            var v = JsonSerializer.Deserialize<FileV1<T>>(File.ReadAllText(path), Json);
            // A file whose JSON parses but has a different version, or has no value, yields null,
            // the same as a missing file.
            return v?.Version == 1 ? v.Value : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or ArgumentException) { return null; }
    }

    internal static bool Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new FileV1<T>(1, value), Json));
            // The content goes to the .tmp file first. A failure while writing leaves the previous
            // file in place, not a half-written one.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// Returns false both when the file does not exist and when the delete fails.
    /// </summary>
    private static bool Delete(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
