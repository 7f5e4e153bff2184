using Zalnolin.Terminal.Core.Market;

namespace Zalnolin.Terminal.Core.Alerts;

/// <summary>Alerts on quotes worth a second look, without watching the screen. An
/// alert is a price level and what the market is to do there. Every quote reaching the
/// terminal is tested against them; when one is met it is marked and reported, so the
/// same alert is not announced twice. Alerts can be loaded from a stored profile.
/// An alert exists only on this machine.</summary>
public sealed class PriceAlertBook
{
    /// <summary>Most alerts the book holds.</summary>
    public const int MaxAlerts = 200;

    readonly List<PriceAlert> _alerts = [];
    long _nextId = 1;

    public IReadOnlyList<PriceAlert> Alerts => _alerts;

    /// <summary>Something changed— added, removed, triggered— so it can be saved.</summary>
    public event Action? Changed;

    /// <summary>Starts from a stored profile, so alerts outlive the session that made
    /// them. The next id follows the highest loaded one.</summary>
    public void Load(IEnumerable<PriceAlert> alerts)
    {
        // Anything past the first MaxAlerts entries is dropped, so a stored profile can never push
        // the book over its cap.
        var loaded = alerts.Take(MaxAlerts).ToList();
        _alerts.Clear();
        _alerts.AddRange(loaded);
        // Ids continue after the highest loaded one, not after the count: loading ids 3 and 9
        // makes the next one 10, so new ids never clash with loaded ones.
        _nextId = _alerts.Count == 0 ? 1 : _alerts.Max(a => a.Id) + 1;
    }

    /// <summary>Check an alert before adding it, so why it was refused can be said.</summary>
    public PriceAlert? Add(SymbolInfo s, AlertCondition c, long pricePoints, out string? error)
    {
        // The cap is tested first, so a full book reports the cap even when the price or condition
        // is also bad.
        error = _alerts.Count >= MaxAlerts ? $"At most {MaxAlerts} alerts."
            : pricePoints <= 0 ? "Enter a price."
            : !Enum.IsDefined(c) ? "Choose a condition."
            : null;
        // A refused alert leaves the book and the next id untouched and raises no Changed.
        if (error is not null) return null;
        // The alert keeps only the symbol name, and Check matches on that exact string.
        var a = new PriceAlert(_nextId++, s.Name, c, pricePoints);
        _alerts.Add(a);
        Changed?.Invoke();
        return a;
    }

    public bool Remove(long id)
    {
        // Removing an unknown id changes nothing and raises no Changed.
        var n = _alerts.RemoveAll(a => a.Id == id);
        if (n == 0) return false;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Switches an alert on or off. Turning one back on clears whatever it
    /// fired before, so it can fire again— otherwise an alert that has once been
    /// triggered could never be set again.</summary>
    public void SetEnabled(long id, bool on)
    {
        var i = _alerts.FindIndex(a => a.Id == id);
        if (i < 0) return;
        // Switching off keeps the trigger record for display; only switching on clears it.
        _alerts[i] = _alerts[i] with { Enabled = on, TriggeredAt = on ? null : _alerts[i].TriggeredAt, TriggeredPrice = on ? null : _alerts[i].TriggeredPrice };
        Changed?.Invoke();
    }

    /// <summary>Tests a quote against every active alert for the symbol, returning the
    /// ones that fired. An alert that fires is marked immediately, so a quote that goes
    /// on arriving does not report it again.</summary>
    public IReadOnlyList<PriceAlert> Check(string symbol, long bid, long ask, long now)
    {
        List<PriceAlert>? fired = null;
        for (var i = 0; i < _alerts.Count; i++)
        {
            var a = _alerts[i];
            // Symbol matching is ordinal and case-sensitive.
            if (!a.IsActive || a.Symbol != symbol) continue;
            if (!a.Met(bid, ask, out var seen)) continue;
            // The record is replaced before it is reported, so the fired copy already carries the
            // time and the side price that met it.
            _alerts[i] = a with { TriggeredAt = now, TriggeredPrice = seen };
            (fired ??= []).Add(_alerts[i]);
        }
        // A quote that fires nothing raises no Changed, so steady quotes cause no saves.
        if (fired is null) return [];
        Changed?.Invoke();
        return fired;
    }
}

/// <summary>What the market is to do at the line, judged on the bid or the ask as
/// named, not on the mid.</summary>
public enum AlertCondition
{
    BidAtOrAbove,
    BidAtOrBelow,
    AskAtOrAbove,
    AskAtOrBelow,
}
