/*
 * Builds the Data Window rows for the active chart: the focused bar's date, time, prices and
 * volume, then each indicator's value at that bar. Update caches the last model, content version
 * and bar index, so a call where none of them changed returns at once. Indicator outputs are
 * recomputed into _outputs only when the model or its content version changes, and Fill reads them
 * by bar index. With no chart or no bars, the rows and title are cleared once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.App.Services;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One Data Window line: a field name and its value ("Close    101.42", or a lone
/// indicator header).</summary>
public sealed record DataRow(string Name, string Value, bool Heading = false);

public sealed partial class DataWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private bool _hasRows;

    public ObservableCollection<DataRow> Rows { get; } = new();

    private ChartModel? _model;
    private int _content = -1;
    /// <summary>
    /// Starting values no real index matches; with _model still null, the first call that has bars
    /// always fills.
    /// </summary>
    private int _index = int.MinValue;
    private readonly Dictionary<IndicatorConfig, IndicatorOutput> _outputs = new();

    /// <summary>Reads the chart's focused bar (hover, else last) and the indicator values at it.
    /// Recomputes only when either the content or the focus changed.</summary>
    public void Update(ChartTabViewModel? chart, ChartTheme theme)
    {
        ChartModel? m = chart?.Model;
        ChartSeries? s = m?.Series;
        if (m is null || s is null || s.Count == 0)
        {
            // Already empty and detached, so it skips clearing again, which would otherwise reset
            // the collection on every call.
            if (_model is null && Rows.Count == 0)
                return;
            _model = null;
            _index = int.MinValue;
            Rows.Clear();
            Title = "";
            HasRows = false;
            return;
        }

        // No hover means the last bar, and an out-of-range hover is clamped; for example, 650 with
        // 600 bars gives 599.
        int i = Math.Clamp(m.HoverIndex ?? s.Count - 1, 0, s.Count - 1);
        if (m == _model && m.ContentVersion == _content && i == _index)
            return;

        // A hover move alone reuses the cached outputs and only refills the rows.
        if (m != _model || m.ContentVersion != _content)
        {
            // New content: recompute every indicator's values from the current bars.
            _outputs.Clear();
            foreach (IndicatorConfig cfg in m.Indicators)
                _outputs[cfg] = IndicatorOutput.Compute(cfg, s.Bars, theme, s.Digits);
        }

        _model = m;
        _content = m.ContentVersion;
        _index = i;
        Title = $"{s.Symbol} · {s.TimeframeLabel}";
        Fill(s, i, m.Indicators);
    }

    private void Fill(ChartSeries s, int i, IReadOnlyList<IndicatorConfig> indicators)
    {
        Bar bar = s.Bars[i];
        // Prices use the symbol's digit count, e.g. 5 gives "F5" and 1.2345 prints as "1.23450".
        string fmt = "F" + s.Digits;
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Bar times are Unix milliseconds, shown in UTC.
        DateTime when = DateTimeOffset.FromUnixTimeMilliseconds(bar.Time).UtcDateTime;

        var rows = new List<DataRow>
        {
            new(Loc.T("Date"), when.ToString("yyyy.MM.dd", inv)),
            new(Loc.T("Time"), when.ToString("HH:mm", inv)),
            new(Loc.T("Open"), bar.Open.ToString(fmt, inv)),
            new(Loc.T("High"), bar.High.ToString(fmt, inv)),
            new(Loc.T("Low"), bar.Low.ToString(fmt, inv)),
            new(Loc.T("Close"), bar.Close.ToString(fmt, inv)),
            new(Loc.T("Volume"), bar.Volume.ToString("0", inv)),
        };

        foreach (IndicatorConfig cfg in indicators)
        {
            if (!_outputs.TryGetValue(cfg, out IndicatorOutput? o))
                continue;
            // Overlay indicators use the symbol's price digits, and the others use the digits
            // their output reports.
            int digits = cfg.IsOverlay ? s.Digits : o.Digits;
            // A lone line with no histogram fits on its heading row; anything else gets a heading
            // followed by one row per line.
            if (o.Lines.Count == 1 && o.Histogram is null)
            {
                // Output arrays may be shorter than the bars, so the index is checked before
                // reading.
                if (i < o.Lines[0].Values.Length)
                    rows.Add(new DataRow(cfg.Label, Show(o.Lines[0].Values[i], digits), true));
            }
            else
            {
                rows.Add(new DataRow(cfg.Label, "", true));
                foreach (IndicatorLine l in o.Lines)
                    if (i < l.Values.Length)
                        rows.Add(new DataRow(l.Name, Show(l.Values[i], digits)));
                // A histogram gets its own row only when the indicator has no lines.
                if (o.Histogram is { } h && i < h.Length && o.Lines.Count == 0)
                    rows.Add(new DataRow(cfg.Label, Show(h[i], digits)));
            }
        }

        Rows.Clear();
        foreach (DataRow r in rows)
            Rows.Add(r);
        HasRows = true;
    }

    /// <summary>
    /// NaN values show as a dash instead of a number.
    /// </summary>
    private static string Show(double v, int digits)
        => double.IsNaN(v) ? "—" : v.ToString("F" + digits, CultureInfo.InvariantCulture);
}
