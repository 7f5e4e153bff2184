/*
 * Stores the server list on disk in the same version-1 JSON layout that ServerDirectory.Parse
 * reads, so Load validates what Save wrote. Load returns an empty list when the file is missing,
 * unreadable or invalid. Save writes a temporary file, then moves it over the old one.
 */
using System.Text.Json;

namespace Zalnolin.Terminal.Core.Connection;

/// The last known state of the network configuration, like a browser's cache
public sealed class ServerListCache
{
    private readonly string _path;

    /// <summary>
    /// With no root given, the file sits in a fixed folder under the user's local application data.
    /// </summary>
    public ServerListCache(string? root = null) =>
        _path = Path.Combine(root ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "TidegatePro"), "servers.json");

    public IReadOnlyList<TradeServer> Load()
    {
        try { return ServerDirectory.Parse(File.ReadAllText(_path)) ?? Array.Empty<TradeServer>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Array.Empty<TradeServer>(); }
    }

    public bool Save(IReadOnlyList<TradeServer> servers)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The property names are written in camelCase by hand to match what Parse expects.
            var doc = new
            {
                version = 1,
                servers = servers.Select(s => new
                {
                    name = s.Name, detail = s.Detail,
                    access = s.AccessPoints.Select(a => new
                    {
                        name = a.Name, address = a.Address.AbsoluteUri,
                    }),
                    website = s.Website?.AbsoluteUri, portal = s.Portal?.AbsoluteUri,
                })
            };
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc,
                new JsonSerializerOptions { WriteIndented = true }));
            // The list is written in full before this move, so a failed write leaves the previous
            // file untouched.
            File.Move(tmp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return false; }
    }
}
