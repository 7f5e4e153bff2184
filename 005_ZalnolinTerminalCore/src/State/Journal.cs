using System.Collections.Concurrent;

namespace Zalnolin.Terminal.Core.State;

/// <summary>One entry in the in-app journal.</summary>
public sealed record JournalEntry(long Seq, long Time, JournalLevel Level, string Source, string Message);

/// <summary>
/// Everything the app wants to say that is not a price — connection trouble,
/// a refused order, a rebuild after a reconnect — in one place rather than
/// scattered toasts that vanish before you can read them.
///
/// Capped, so a flapping connection cannot grow it without bound, and
/// versioned for the panel.
/// </summary>
public sealed class Journal
{
    int _capacity;
    readonly ConcurrentQueue<JournalEntry> _q = new();
    readonly System.Threading.Lock _gate = new();
    int _version;

    public Journal(int capacity = 2000) { _capacity = capacity; }

    public int Version => Volatile.Read(ref _version);

    public void Add(long time, JournalLevel level, string source, string message)
    {
        using (_gate.EnterScope())
        {
            // The lock keeps sequence numbers unique and ordered, because concurrent adds would
            // otherwise read the same version.
            var seq = _version + 1;
            _q.Enqueue(new JournalEntry(seq, time, level, source, message));
            // The oldest entries are dropped until the count is back at capacity, so seq values in
            // a snapshot can begin above 1.
            while (_q.Count > _capacity && _q.TryDequeue(out _)) { }
            Volatile.Write(ref _version, seq);
        }
    }

    /// <summary>
    /// The copy is taken without the lock, so it may show an entry whose version bump is not yet
    /// visible.
    /// </summary>
    public IReadOnlyList<JournalEntry> Snapshot() => _q.ToArray();
}
