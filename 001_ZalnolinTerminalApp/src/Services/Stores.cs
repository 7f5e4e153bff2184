using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.Services;

/// <summary>
/// The drawings on each account's charts, one file per account and symbol, so a chart opened
/// again on that symbol shows them. Written the way <see cref="WorkspaceStore"/> writes.
/// </summary>
public sealed class ChartObjectStore(string? root = null)
{
    private readonly string _dir = Path.Combine(root ?? WorkspaceStore.DefaultRoot, "objects");

    private string FileOf(string key, string symbol) =>
        Path.Combine(_dir, WorkspaceStore.Safe(key), WorkspaceStore.Safe(symbol) + ".json");

    /// <summary>Nothing saved, or a file that cannot be read, gives no objects.</summary>
    public IEnumerable<ChartObject> Load(string key, string symbol) =>
        WorkspaceStore.Read<ChartObject[]>(FileOf(key, symbol)) ?? [];

    public bool Save(string key, string symbol, IReadOnlyList<ChartObject> objects) =>
        WorkspaceStore.Write(FileOf(key, symbol), objects);
}

/// <summary>The terminal's own settings on this computer: the UI language for the next start.</summary>
public sealed class SettingsStore(string? root = null)
{
    private readonly string _path = Path.Combine(root ?? WorkspaceStore.DefaultRoot, "settings.json");

    private sealed record Settings(string? Language);

    public string? LoadLanguage() => WorkspaceStore.Read<Settings>(_path)?.Language;

    public bool SaveLanguage(string code) => WorkspaceStore.Write(_path, new Settings(code));
}
