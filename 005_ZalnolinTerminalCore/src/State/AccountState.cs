using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.State;

/// <summary>Everything the account panel needs, gathered under one version.</summary>
public sealed record AccountState(
    AccountSnapshotDto? Account,
    IReadOnlyList<PositionDto> Positions,
    IReadOnlyList<PendingOrderDto> Orders,
    long ReceivedAt,
    bool Stale)
{
    public static AccountState From(AccountStateDto d, long receivedAt)
        => new(d.Account, d.Positions, d.Orders, receivedAt, Stale: false);
}

/// <summary>
/// The account panel's state. A fresh snapshot can move every row at once,
/// so the whole set is replaced and bumped, never patched.
/// </summary>
public sealed class AccountStore
{
    AccountState? _current;
    int _version;

    public AccountState? Current => Volatile.Read(ref _current);
    public int Version => Volatile.Read(ref _version);
    public event Action<AccountState>? Changed;

    public void Replace(AccountStateDto state, long receivedAt)
        => Set(AccountState.From(state, receivedAt));

    /// <summary>Refreshes the account figures but leaves the tables.</summary>
    public void ReplaceAccountOnly(AccountSnapshotDto account, long receivedAt)
    {
        // The state is read once so the copy below is built from a single version.
        var now = Current;
        var next = now is null
            ? new AccountState(account, Array.Empty<PositionDto>(), Array.Empty<PendingOrderDto>(),
                receivedAt, false)
            : now with { Account = account, ReceivedAt = receivedAt, Stale = false };
        Set(next);
    }

    /// <summary>The figures stop counting on a dead connection; never wrong, just old.</summary>
    public void MarkStale()
    {
        var now = Current;
        // A second mark would bump the version and raise Changed with nothing new.
        if (now is null || now.Stale) return;
        Set(now with { Stale = true });
    }

    public void Clear()
    {
        // Changed is not raised on clear, as it carries no null state; watchers see the cleared
        // state only through Version.
        Volatile.Write(ref _current, null);
        Interlocked.Increment(ref _version);
    }

    void Set(AccountState s)
    {
        Volatile.Write(ref _current, s);
        Interlocked.Increment(ref _version);
        // Subscribers run on the caller's thread, after the new state and version are already
        // visible.
        Changed?.Invoke(s);
    }
}
