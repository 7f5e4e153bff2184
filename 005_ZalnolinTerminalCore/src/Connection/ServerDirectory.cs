using System.Text.Json;

namespace Zalnolin.Terminal.Core.Connection;

/// A connect point: one door into the trading network
public sealed record AccessPoint(
    string Name,
    Uri Address);

/// One server of the trading network
public sealed record TradeServer(
    string Name,
    string Detail,
    IReadOnlyList<AccessPoint> AccessPoints,
    Uri? Website = null,
    Uri? Portal = null
);
/// Reads and checks the server list file, fetches it and measures its doors
public static class ServerDirectory
{
    public const int MaxServers = 20;
    public const int MaxAccessPoints = 12;
    public const int MaxName = 40;
    public const int MaxDetail = 80;
    public const int MaxBytes = 64 * 1024;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };



    private sealed record FileV1(int Version, List<FileServer> Servers);

    private sealed record FileServer(
        string Name, string? Detail, List<FileAccess> Access,
        string? Website = null, string? Portal = null);
    private sealed record FileAccess(string Name, string Address);

    /// Reads a list file; null when the file or any part of it is not valid
    public static IReadOnlyList<TradeServer>? Parse(string? text)
    {
        // Counts UTF-16 chars, not bytes, against MaxBytes; empty or whitespace text is treated as
        // invalid.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxBytes) return null;

        FileV1? file;
        try { file = JsonSerializer.Deserialize<FileV1>(text, Json); }
        catch (JsonException) { return null; }

        // Only version 1 is read; a missing list, another version or more than MaxServers entries
        // rejects the whole file.
        if (file is not { Version: 1, Servers: { Count: <= MaxServers } servers })
            return null;

        var outl = new List<TradeServer>();
        foreach (var s in servers)
        {
            // Any single bad server rejects the whole list, never a partial one, so a caller sees
            // either every server or none.
            if (!GoodName(s?.Name, MaxName)
                || s!.Access is not { Count: > 0 and <= MaxAccessPoints } doors)
                return null;
            if (s.Detail is { Length: > MaxDetail }) return null;

            // Address of an information page or a web service. Optional, but one that is given must be valid.
            Uri? site = null, portal = null;
            if (s.Website is not null && (site = ValidAddress(s.Website)) is null) return null;
            if (s.Portal is not null && (portal = ValidAddress(s.Portal)) is null) return null;

            var outp = new List<AccessPoint>();
            foreach (var d in doors)
            {
                if (!GoodName(d?.Name, MaxName) || ValidAddress(d!.Address) is not { } a)
                    return null;
                outp.Add(new AccessPoint(d.Name.Trim(), a));
            }
            // Door names must be unique per server ignoring case, so "Main" and "main" together
            // fail the file.
            if (outp.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != outp.Count)
                return null;

            outl.Add(new TradeServer(s.Name.Trim(), s.Detail?.Trim() ?? "", outp, site, portal));
        }
        // Server names are likewise unique across the list ignoring case, compared after trimming.
        if (outl.Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != outl.Count)
            return null;
        return outl;
    }

    /// The address only if it is https, with a host and no user info in it
    public static Uri? ValidAddress(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0
            && string.IsNullOrEmpty(u.UserInfo)
                ? u : null;

    /// <summary>
    /// The length limit is checked on the trimmed name, so "  abc  " counts as 3; control
    /// characters anywhere, even in the trimmed spaces, fail it.
    /// </summary>
    private static bool GoodName(string? s, int max) =>
        s is { } v && v.Trim().Length is > 0 and var n && n <= max
        && !v.Any(char.IsControl);

    /// The servers.json under the feed: a slash and the name of the file
    public static Uri? FileNextTo(string? feed) =>
        ValidAddress(feed) is not { } f
            ? null
            : new Uri(f.AbsoluteUri.TrimEnd('/') + "/servers.json");

    public static async Task<IReadOnlyList<TradeServer>?> FetchAsync(
        HttpClient http, Uri file, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Eight seconds covers both the headers and the body read, since the same token is
            // used for both.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var r = await http.GetAsync(file, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            // A missing Content-Length header is allowed through here; only a declared length
            // above MaxBytes stops the read, and Parse still rejects long text.
            if (!r.IsSuccessStatusCode || r.Content.Headers.ContentLength > MaxBytes) return null;
            var text = await r.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            return Parse(text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        { return null; }
    }

    /// The best answer time of a door in milliseconds over some tries; null if it never answered below 500
    public static async Task<int?> PingAsync(
        HttpClient http, Uri address, int tries = 2,
        CancellationToken ct = default)
    {
        int? best = null;
        for (var i = 0; i < tries; i++)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var r = await http.GetAsync(new Uri(address, "/v1/meta"),
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // At least 1 so an answer under a millisecond is not reported as 0.
                var ms = (int)Math.Max(1, sw.ElapsedMilliseconds);
                // Any answer below 500, including 404, counts as reachable; 5xx and failed tries
                // are ignored rather than ending the loop.
                if ((int)r.StatusCode < 500)
                    best = Math.Min(best ?? ms, ms);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            { }
        }
        return best;
    }
}
