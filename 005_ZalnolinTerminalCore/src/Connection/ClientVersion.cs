using System.Reflection;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// Version comparison for the compatibility banner. A version that cannot be read means no banner: guessing at one
/// (treating an unreadable version as ancient, say) would block trading off bad data.
/// </summary>
public static class ClientVersion
{
    /// <summary>Version of the entry assembly, or 0.0.0 when there is none.</summary>
    public static Version Current { get; set; } = Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version) ?? new Version(0, 0, 0);

    // Text forms such as "0.1", "v0.1", "0.1.0-rc1". Anything that still does not parse, or is enormous, yields
    // null so a hostile value cannot make the banner throw.
    public static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 40) return null;
        var s = text.Trim().TrimStart('v', 'V');
        // Pre-release and build-metadata suffixes are dropped, so "0.1.0-rc1" reads the same as
        // "0.1.0".
        var cut = s.IndexOfAny(['-', '+']);
        if (cut >= 0) s = s[..cut];
        if (s.Split('.').Length < 2) s += ".0"; // One-part labels ("1") read as 1.0.

        // Version.TryParse also rejects negative or non-numeric parts, which become null here.
        return Version.TryParse(s, out var v) && v.Major >= 0 ? Normalize(v) : null;
    }

    // The banner text for a client older than the server's floor, or null when the client is new enough or either
    // value is unreadable. Revision is ignored so two builds of one release compare equal.
    public static string? TooOld(string? minClientVersion, Version current)
    {
        if (minClientVersion is null) return null;
        var server = Parse(minClientVersion);
        // An unreadable server floor gives no banner rather than blocking orders.
        return server is null || current >= server ? null
            : $"This terminal (version {Text(current)}) is older than the server accepts ({Text(server)}). "
              + "New orders are blocked; closing, modifying and deleting still work. Update the terminal.";
    }

    public static string Text(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    private static Version? Normalize(Version? v) => v is null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
}
