namespace Zalnolin.Terminal.Core.Connection;

/// <summary>Renews a session token so the connection can be rebuilt after an
/// Unauthorized error. Returns null when recovery should be abandoned.</summary>
public interface ISessionRenewer
{
    /// <summary>
    /// A null result means stop trying to recover, not retry later.
    /// </summary>
    Task<string?> RenewTokenAsync(CancellationToken ct);
}
