namespace Zalnolin.Terminal.Core.Connection;

/// <summary>Persists the login token. Implementations pick the backing store.</summary>
public interface ITokenStore
{
    /// <summary>
    /// Each token is kept under its key, so several logins can be stored side by side.
    /// </summary>
    Task SaveAsync(string key, string token, CancellationToken ct = default);
    Task<string?> LoadAsync(string key, CancellationToken ct = default);
    Task ClearAsync(string key, CancellationToken ct = default);
}
