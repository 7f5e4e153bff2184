using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace Zalnolin.Terminal.App.Services;

public enum UpdateStatus { Off, UpToDate, Ready, Failed }

/// <summary>
/// Outcome of one check-and-download pass.
/// </summary>
public sealed record UpdateCheck(UpdateStatus Status, string? Version = null, string? Message = null);

/// <summary>
/// Checks and downloads without ever touching the UI, because it runs on a
/// timer; applying and restarting is a separate, deliberate step.
/// </summary>
public interface IUpdater
{
    bool Available { get; }
    Task<UpdateCheck> CheckAndDownloadAsync(CancellationToken ct = default);
    void RestartToApply();
}

/// <summary>For builds with no feed and for tests: always reports off.</summary>
public sealed class NoUpdater : IUpdater
{
    public bool Available => false;
    public Task<UpdateCheck> CheckAndDownloadAsync(CancellationToken ct = default) =>
        Task.FromResult(new UpdateCheck(UpdateStatus.Off));
    public void RestartToApply() { }
}

/// <summary>
/// Polls a plain HTTPS feed (Velopack release assets) and stages a new version
/// when one is there. The download goes through Velopack; the feed itself is
/// served over TLS.
/// </summary>
public sealed class VelopackUpdater : IUpdater
{
    private readonly UpdateManager? _mgr;
    private VelopackAsset? _ready;

    public VelopackUpdater(string feed)
    {
        var url = ValidFeed(feed);
        // An invalid or missing feed leaves _mgr null, so Available stays false.
        if (url is null) return;
        try { _mgr = new UpdateManager(new SimpleWebSource(url)); }
        catch (InvalidOperationException) { _mgr = null; }   // not installed: nothing to update
    }

    public bool Available => _mgr is { IsInstalled: true };

    public async Task<UpdateCheck> CheckAndDownloadAsync(CancellationToken ct = default)
    {
        // Available guarantees _mgr is non-null, which makes the null-forgiving operator below
        // sound.
        if (!Available) return new UpdateCheck(UpdateStatus.Off);
        try
        {
            var info = await _mgr!.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null) return new UpdateCheck(UpdateStatus.UpToDate);
            await _mgr.DownloadUpdatesAsync(info, cancelToken: ct).ConfigureAwait(false);
            // _ready is set only after a finished download, so RestartToApply never applies a
            // half-fetched release.
            _ready = info.TargetFullRelease;
            return new UpdateCheck(UpdateStatus.Ready, _ready.Version.ToString());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new UpdateCheck(UpdateStatus.Failed,
                Message: ex.Message.Length > 160 ? ex.Message[..160] : ex.Message);
        }
    }

    public void RestartToApply()
    {
        // Does nothing unless a download has completed in this process.
        if (_mgr is not null && _ready is not null)
            _mgr.ApplyUpdatesAndRestart(_ready);
    }

    /// <summary>The baked-in feed, or null when this build has none.</summary>
    public static string? FeedFromBuild() =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeed")?.Value;

    /// <summary>Returns the feed only if it is absolute HTTPS with no credentials — else null.</summary>
    public static string? ValidFeed(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && string.IsNullOrEmpty(u.UserInfo)
        && u.Host.Length > 0
            ? url
            : null;
}
