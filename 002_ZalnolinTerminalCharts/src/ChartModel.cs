using System;
using System.Collections.Generic;
using System.Threading;

using Zalnolin.Terminal.Indicators;
using System.Linq;

namespace Zalnolin.Terminal.Charts;

/// <summary>View state for one chart: data, style and viewport (barSpacing / rightOffset). Render reads; the input loop writes.</summary>
public sealed class ChartModel
{
    // Monotonic id so the Skia widget can tell a different ChartModel instance with an equal
    // Version counter apart (Version restarts at 0 per instance — ref-keys would collide).
    static int _ids;
    /// <summary>
    /// Interlocked keeps ids unique when models are created on several threads at once.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref _ids);
    public object Sync { get; } = new();
    public int ContentVersion { get; private set; }  // bumps on data/viewport changes only; crosshair bumps Version
    public int Version { get; private set; }

    public ChartSeries? Series
    {
        get => _series;
        // A new series always resets the scroll to the default margin, so an offset clamped for
        // the old bar count never carries over.
        set { lock (Sync) { _series = value; _rightOffset = DefaultRightMargin; Content(); } }
    }

    ChartSeries? _series;

    public ChartType Type
    {
        get => _type;
        set { lock (Sync) { _type = value; Content(); } }
    }

    ChartType _type;

    readonly List<IndicatorConfig> _indicators = new();

    public IReadOnlyList<IndicatorConfig> Indicators => _indicators;

    // Viewport — barSpacing in px, rightOffset in bars (0 → last bar flush with the right edge).
    public const double MinSpacing = 1.5;
    public const double MaxSpacing = 64;
    public const double DefaultRightMargin = 6; // bars of breathing room right of the last bar
    double _spacing = 8;
    double _rightOffset = DefaultRightMargin;

    public double BarSpacing => _spacing;
    public double RightOffset => _rightOffset;

    // Presentation — all four flags flow into the fingerprint via Content().
    bool _showGrid = true, _showVolumes = true, _showSeparators = true, _showBidAsk = true;
    string _legend = "Bars: base price · Lines: your bid / ask";

    public bool ShowGrid { get => _showGrid; set { _showGrid = value; Content(); } }
    public bool ShowVolumes { get => _showVolumes; set { _showVolumes = value; Content(); } }
    public bool ShowSeparators { get => _showSeparators; set { _showSeparators = value; Content(); } }

    /// <summary>Bid/ask bid vs ask lines — Changed() not Content(): they're pure overlay, nothing cached on them.</summary>
    public bool ShowBidAsk { get => _showBidAsk; set { _showBidAsk = value; Changed(); } }

    /// <summary>Bottom-right provenance label (where the displayed prices come from).</summary>
    public string LegendNote { get => _legend; set { _legend = value; Content(); } }

    /// <summary>Your live bid/ask — overlay lines only (dashed / two-tone), never series data. Changed() not Content(): the main fingerprint lives in the GPU layer.</summary>
    public double? Bid { get; private set; }
    public double? Ask { get; private set; }

    /// <summary>Crosshair position in pixels (null = hidden).</summary>
    public (float X, float Y)? Crosshair { get; private set; }

    public int? HoverIndex { get; set; }

    public void SetQuote(double? bid, double? ask)
    {
        lock (Sync)
        {
            // Nullable equality: two nulls compare equal, so repeated "no quote" snapshots also
            // skip the redraw.
            if (bid == Bid && ask == Ask) return; // identical snapshots recur — don't force a redraw
            Bid = bid; Ask = ask;
            Changed();
        }
    }

    public void SetCrosshair(float x, float y) { lock (Sync) { Crosshair = (x, y); Changed(); } }

    public void ClearCrosshair()
    {
        // Clearing an already hidden crosshair returns early, so mouse-leave spam does not bump
        // Version.
        lock (Sync) { if (Crosshair is null) return; Crosshair = null; Changed(); }
    }

    public void AddIndicator(IndicatorConfig c) { lock (Sync) { _indicators.Add(c); Content(); } }

    public void RemoveIndicator(IndicatorConfig c) { lock (Sync) { _indicators.Remove(c); Content(); } }

    public void ReplaceIndicator(int index, IndicatorConfig c)
    {
        lock (Sync)
        {
            // Out-of-range indices are ignored rather than thrown, and no version bump happens.
            if (index < 0 || index >= _indicators.Count) return;
            _indicators[index] = c;
            Content();
        }
    }

    public void RemoveIndicatorAt(int index)
    {
        lock (Sync)
        {
            if (index < 0 || index >= _indicators.Count) return;
            _indicators.RemoveAt(index);
            Content();
        }
    }

    public void ClearIndicators() { lock (Sync) { _indicators.Clear(); Content(); } }

    /// <summary>Prepends older bars to the series; returns how many were added (0 without a series).</summary>
    public int PrependHistory(IEnumerable<Bar> older)
    {
        lock (Sync)
        {
            if (_series is null) return 0;
            // The prepend and the version bump run under one lock, so a render never sees new bars
            // with a stale ContentVersion.
            var added = _series.Prepend(older);
            OnPrepended(added);
            return added;
        }
    }

    // ── Chart objects + drawing tooling — see #1074 ──
    readonly List<ChartObject> _objects = new();
    long _nextObjectId = 1;

    /// <summary>Existing ids + 1 — what the panel stamps on a new drawing.</summary>
    public long NewObjectId() { lock (Sync) return _nextObjectId++; }

    public IReadOnlyList<ChartObject> Objects => _objects;
    /// <summary>
    /// This is a linear search per read; it yields null when the selected id no longer exists.
    /// </summary>
    public ChartObject? SelectedObject => _selectedId is { } id ? _objects.Find(o => o.Id == id) : null;

    /// <summary>The drawing in progress (first point placed, second chasing the cursor) — rendered like an object, never persisted.</summary>
    public ChartObject? Draft { get; private set; }

    /// <summary>Fires when the saved set changes — the host debounce-saves so a restart brings the anchors back.</summary>
    public event Action? ObjectsChanged;

    public void SetDraft(ChartObject? o) { lock (Sync) { Draft = o; Changed(); } }

    public void AddObject(ChartObject o)
    {
        // Keeps the counter above any id that arrives from outside NewObjectId, so later ids never
        // collide. The new object also becomes the selection.
        lock (Sync) { _objects.Add(o); _nextObjectId = Math.Max(_nextObjectId, o.Id + 1); _selectedId = o.Id; Changed(); }
        // Raised outside the lock so handlers never run while holding Sync.
        ObjectsChanged?.Invoke();
    }

    public void ReplaceObject(ChartObject o, bool save = true)
    {
        lock (Sync)
        {
            var i = _objects.FindIndex(x => x.Id == o.Id);
            // An unknown id does nothing, and no save event fires.
            if (i < 0) return;
            _objects[i] = o;
            Changed();
        }
        if (save) ObjectsChanged?.Invoke(); // false mid-drag (#1079): one save on mouse-up, not one per pixel of movement
    }

    public bool RemoveObject(long id)
    {
        lock (Sync)
        {
            // A false return means nothing matched; the selection and version stay untouched.
            if (_objects.RemoveAll(o => o.Id == id) == 0) return false;
            if (_selectedId == id) _selectedId = null;
            Changed();
        }
        ObjectsChanged?.Invoke();
        return true;
    }

    public void ClearObjects()
    {
        // An empty set returns before the event, so clearing twice saves only once.
        lock (Sync) { if (_objects.Count == 0) return; _objects.Clear(); _selectedId = null; Changed(); }
        ObjectsChanged?.Invoke();
    }

    /// <summary>Restore from saved state — no save event (the loader is reading them back, not changing them).</summary>
    public void LoadObjects(IEnumerable<ChartObject> objects)
    {
        lock (Sync)
        {
            _objects.Clear();
            _objects.AddRange(objects);
            // Example: loaded ids 3 and 9 give a next id of 10; an empty load restarts at 1.
            _nextObjectId = _objects.Count == 0 ? 1 : _objects.Max(o => o.Id) + 1;
            _selectedId = null;
            Changed();
        }
    }

    public void Select(long? id)
    {
        // Reselecting the same id (including null to null) skips the redraw.
        lock (Sync) { if (_selectedId == id) return; _selectedId = id; Changed(); }
    }

    // ── Entry-point lines — cards armed by selecting an instrument row (#1079) ──

    /// <summary>Whether the armed cards' entry lines show — toggled by the pill next to the instrument selector.</summary>
    public bool ShowTradeLines { get => _showTradeLines; set { _showTradeLines = value; Changed(); } }
    bool _showTradeLines = true;

    /// <summary>Armed cards' entry markers — REPLACED wholesale by the host (whole-set replace so a removed/un-armed card just vanishes). Equal snapshots don't redraw.</summary>
    public IReadOnlyList<TradeLine> TradeLines { get; private set; } = Array.Empty<TradeLine>();

    public void SetTradeLines(IReadOnlyList<TradeLine> lines)
    {
        lock (Sync)
        {
            // Element-wise comparison, so a fresh list with equal items counts as unchanged; a
            // different order counts as a change.
            if (lines.SequenceEqual(TradeLines)) return;
            TradeLines = lines;
            Changed();
        }
    }

    /// <summary>The marker being dragged right now (null = idle) and the live cursor y.</summary>
    public TradeLineDrag? LineDrag { get; private set; }

    /// <summary>
    /// Every call bumps Version, even when the value is equal; drags update per mouse move.
    /// </summary>
    public void SetLineDrag(TradeLineDrag? d) { lock (Sync) { LineDrag = d; Changed(); } }
    long? _selectedId;

    /// <summary>Pixel x of bar index <paramref name="i"/> (double: the last bar's body is exactly clipped at the right edge — #653).</summary>
    public float XOf(int i, float plotRight) =>
        (float)(plotRight - ((_series?.Count ?? 0) - i + _rightOffset - 0.5) * _spacing);

    // Continuous x for line/overlay geometry off an anchor time (neighbours interpolated — see
    // Series.PositionOf).
    public float XAt(double index, float plotRight) =>
        (float)(plotRight - ((_series?.Count ?? 0) - index + _rightOffset - 0.5) * _spacing);

    /// <summary>
    /// Content changes imply a visual change, so both counters move; Changed alone leaves
    /// ContentVersion for overlay-only updates.
    /// </summary>
    void Content() { ContentVersion++; Version++; }
    void Changed() => Version++;

    /// <summary>Fractional bar index under pixel <paramref name="x"/> — floor it for the bar, it keeps .5 so the crosshair pins bar centres (not boundaries → no sediment).</summary>
    public double IndexAt(float x, float plotRight) =>
        (_series?.Count ?? 0) + _rightOffset - 0.5 - (plotRight - x) / _spacing;

    /// <summary>Zoom around cursor x — the bar under the cursor stays put if L/R margins allow.</summary>
    public void ZoomAt(int steps, float x, float plotRight)
    {
        lock (Sync) ZoomCore(steps, x, plotRight);
    }
    void ZoomCore(int steps, float x, float plotRight)
    {
        // The fractional index under the cursor is captured before the spacing changes, so the
        // same index can be put back under x.
        var oldPos = IndexAt(x, plotRight);
        // Each step scales by 1.2. Example: 8 px with +1 gives 9.6 px, and with -1 about 6.67 px,
        // then clamped to 1.5..64.
        _spacing = Math.Clamp(_spacing * Math.Pow(1.2, steps), MinSpacing, MaxSpacing);
        if (_series != null)
        {
            var n = _series.Count;
            // Solves IndexAt(x) == oldPos for the offset. The clamp may then move it, which is why
            // the bar stays only "if margins allow".
            _rightOffset = (plotRight - x) / _spacing - n + oldPos + 0.5;
            ClampOffset(plotRight);
        }

        Content();
    }

    /// <summary>Horizontal drag (and two-finger pan) — pixels to bars: dragging content right moves earlier into view.</summary>
    public void ScrollBy(float dx, float plotRight)
    {
        // Example: dx = +16 px at 8 px/bar lowers the offset by 2 bars, bringing earlier bars into
        // view.
        lock (Sync) { _rightOffset -= dx / _spacing; ClampOffset(plotRight); Content(); }
    }

    /// <summary>Persisted restore: the saved barSpacing (px per bar — coords.json, ChartStateStore). NaN/Inf → default spacing; clamped like ZoomAt. Jumps to the end so the offset is valid before the first prepend.</summary>
    public void SetBarSpacing(double spacing)
    {
        lock (Sync)
        {
            // Non-finite input falls back to 8, the field's initial spacing.
            _spacing = double.IsFinite(spacing) ? Math.Clamp(spacing, MinSpacing, MaxSpacing) : 8;
            _rightOffset = DefaultRightMargin;
            Content();
        }
    }

    public void ScrollToEnd() { lock (Sync) { _rightOffset = DefaultRightMargin; Content(); } }

    /// <summary>After <see cref="ChartSeries.Prepend"/>: bumps the content version so the view redraws when bars were added.</summary>
    public void OnPrepended(int added)
    {
        // Zero or negative counts leave the versions untouched, so a failed or empty page does not
        // redraw.
        if (added <= 0) return;
        Content();
    }

    /// <summary>Predictive page fetch (#849): the chart will reach the loaded edge (index at the left edge &lt; 40) — the pump asks IBKR BEFORE the jump instead of reacting after it.</summary>
    public bool NeedsOlderHistory(float plotRight)
    {
        var s = _series;
        // IndexAt(0) is the bar index at the left pixel. Below 40 bars remain before the loaded
        // start, so the fetch starts ahead of time.
        return s is not null && s.Count > 0 && IndexAt(0, plotRight) < 40;
    }

    void ClampOffset(float plotRight)
    {
        var n = _series?.Count ?? 0;
        var viewBars = plotRight / _spacing;
        // Lower bound: at least 5 bars stay on screen when scrolling into history. Upper bound: up
        // to the view width minus 5 bars of empty space, but never less than 6. Example: 100 bars
        // at 8 px in 800 px gives a range of -95..95. With 3 bars the lower bound is 0.
        _rightOffset = Math.Clamp(_rightOffset, -Math.Max(0, n - 5), Math.Max(6, viewBars - 5));
    }

    /// <summary>Visible index range [first..last], from the live plot rect. Empty series → (0,-1).</summary>
    public (int First, int Last) Visible(float plotLeft, float plotRight)
    {
        var n = _series?.Count ?? 0;
        if (n == 0) return (0, -1);
        // Floor and ceiling include partly visible bars at both edges.
        var first = (int)Math.Max(0, Math.Floor(IndexAt(plotLeft, plotRight)));
        var last = (int)Math.Min(n - 1, Math.Ceiling(IndexAt(plotRight, plotRight)));
        // When the range is fully scrolled off either side, first exceeds last and the empty
        // marker is returned.
        return first <= last ? (first, last) : (0, -1);
    }
}
