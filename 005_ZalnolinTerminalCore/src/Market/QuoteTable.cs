namespace Zalnolin.Terminal.Core.Market;

/// <summary>One symbol's row in a quote snapshot, in fixed-point points (prices are scaled by
/// each symbol's digits before they reach the table).</summary>
public readonly record struct QuoteSlot(int Index, long Bid, long Ask, long Time, bool HasQuote);

/// <summary>Dense quote storage for one <see cref="SymbolCatalog"/> epoch: 380 live symbols × bid
/// + ask + time ≈ 9 KiB, so a full re-snapshot every 50 ms frame is a <c>memcpy</c> and the
/// renderer reads <c>_bid[i]</c> by bare array index (no hashing, no tolerance multiply; the
/// index→screen-position permutation is applied by the caller, <see cref="Units.Scaled"/>).
///
/// Thread model: the WT app receives quotes off-thread, so every method takes one short-held
/// gate — acquire, copy/swap a few KiB, release. The host takes a snapshot into a stable buffer
/// once per frame. Producers report a growing <see cref="Updates"/> count as their liveness
/// signal (consumed only by the optional liveness card / stall guard).</summary>
public sealed class QuoteTable
{
    private readonly long[] _bid;
    private readonly long[] _ask;
    private readonly long[] _time;
    private readonly bool[] _has;

    private readonly bool[] _dirty;
    /// <summary>
    /// Holds each dirty index once, in first-dirtied order; the _dirty flags guard against
    /// duplicates, so size entries always fit.
    /// </summary>
    private readonly int[] _dirtyList;
    private int _dirtyCount;

    private readonly object _gate = new();
    private long _updates;

    public QuoteTable(int size)
    {
        Size = size;
        _bid = new long[size];
        _ask = new long[size];
        _time = new long[size];
        _has = new bool[size];
        _dirty = new bool[size];
        _dirtyList = new int[size];
    }

    public int Size { get; }

    /// <summary>Layout epoch: bumped by <see cref="ReplaceAll"/> (the catalog changed under the
    /// rows). Clients that copied only dirty rows detect a bump and fall back to a full snapshot
    /// — the daemon's <c>q_all</c> refresh is the reconciliation anchor (spec §2.1; targeted
    /// refresh after an unknown-symbol ignore piggybacks on it), and a <c>drops.q</c> jump MUST
    /// force one too, because it means dirty rows were lost while nobody was looking.</summary>
    public int Epoch { get; private set; }
    public long Updates => Interlocked.Read(ref _updates);

    /// <summary>Core merge: only provided symbols change, every other row keeps its value.</summary>
    public void Update(int index, long bid, long ask, long time)
    {
        // Out-of-range indexes are ignored instead of throwing, unlike Get.
        if ((uint)index >= (uint)Size) return;
        lock (_gate)
        {
            _bid[index] = bid;
            _ask[index] = ask;
            _time[index] = time;
            _has[index] = true;
            MarkDirty(index);
        }
        // Incremented outside the lock; readers use Interlocked.Read, so the count is never torn
        // on 32-bit.
        Interlocked.Increment(ref _updates);
    }

    /// <summary>Full refresh (0x39 `q_all` / `start.q`, or the new snapshot after a catalog
    /// epoch change): absent symbols → has_quote=false, EVERY row re-marked dirty so a copying
    /// client reconciles with no memory of the previous layout (spec §2.1).</summary>
    public void ReplaceAll(ReadOnlySpan<QuoteSlot> snapshot)
    {
        lock (_gate)
        {
            // Everything is cleared first, so rows missing from the snapshot end up with HasQuote
            // false and zero prices.
            Array.Clear(_has);
            Array.Clear(_bid);
            Array.Clear(_ask);
            Array.Clear(_time);
            foreach (var s in snapshot)
            {
                // Out-of-range slots are skipped silently.
                if ((uint)s.Index >= (uint)Size) continue;
                _bid[s.Index] = s.Bid;
                _ask[s.Index] = s.Ask;
                _time[s.Index] = s.Time;
                _has[s.Index] = s.HasQuote;
            }
            // Every row is marked even if it was already dirty, so the next drains return the full
            // layout.
            for (var i = 0; i < Size; i++) MarkDirty(i);
            Epoch++;
        }
    }

    /// <summary>Copy the rows dirtied since the last drain into <paramref name="into"/> (dirty
    /// flags cleared). Returns the count copied; when it exceeds the span's length the copy is
    /// partial and the REMAINING dirty rows are retained pending for the next drain — nothing is
    /// lost. Used by consumers that keep their own dense mirror of this layout.</summary>
    public int Drain(Span<QuoteSlot> into)
    {
        lock (_gate)
        {
            // A span shorter than the pending count gives a partial drain, for example 10 pending
            // into 4 slots returns 4 and leaves 6.
            var n = Math.Min(_dirtyCount, into.Length);
            for (var k = 0; k < n; k++)
            {
                var i = _dirtyList[k];
                into[k] = new QuoteSlot(i, _bid[i], _ask[i], _time[i], _has[i]);
                _dirty[i] = false;
            }
            // Shifts the undrained indexes to the front, keeping their order for the next drain.
            Array.Copy(_dirtyList, n, _dirtyList, 0, _dirtyCount - n);
            _dirtyCount -= n;
            return n;
        }
    }

    public QuoteSlot Get(int index)
    {
        // No bounds guard: an out-of-range index throws IndexOutOfRangeException.
        lock (_gate) return new QuoteSlot(index, _bid[index], _ask[index], _time[index], _has[index]);
    }

    public int DirtyCount { get { lock (_gate) return _dirtyCount; } }

    private void MarkDirty(int i)
    {
        // Re-marking an already dirty row keeps its earlier position in the list, so the latest
        // values are copied at drain time.
        if (_dirty[i]) return;
        _dirty[i] = true;
        _dirtyList[_dirtyCount++] = i;
    }
}
