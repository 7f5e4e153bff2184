using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>
/// One row of the indicator list: its position in the chart model, its label,
/// what the indicator is and where it is drawn.
/// </summary>
public sealed record IndicatorListItem(int Index, string Label, string Name, string Group);

/// <summary>One numeric field of the editor. The text is what the number is
/// typed into; the error is the field's own.</summary>
public sealed partial class IndicatorParamField : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty]
    private string _text;

    public IndicatorParamField(IndicatorParam param, string text)
    {
        Param = param;
        _text = text;
    }

    /// <summary>What the field sets.</summary>
    public IndicatorParam Param { get; }

    public string Name => Param.Name;

    /// <summary>What the value may range between, e.g. `1 to 500`.</summary>
    public string Range => $"{Param.Format(Param.Min)} to {Param.Format(Param.Max)}";

    public bool HasError => Error is not null;
}

/// <summary>One choice in the editor's colour row.</summary>
public sealed partial class ColorSwatch : ObservableObject
{
    public ColorSwatch(int index, string hex)
    {
        Index = index;
        Hex = hex;
    }

    public int Index { get; }
    public string Hex { get; }

    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// The list of indicators on a chart: what each indicator is and whether it is
/// drawn on the price chart or in its own window. Clicking a row shows the
/// numbers it was built with in the editor under the list, Apply rewrites that
/// one entry in the chart model, Defaults restores the numbers, and Remove
/// takes it off.
/// </summary>
public sealed partial class IndicatorListViewModel : ObservableObject
{
    private readonly ChartModel _model;

    public IndicatorListViewModel(
        ChartModel model, string chartTitle, IReadOnlyList<string> palette)
    {
        _model = model;
        Title = $"Indicators · {chartTitle}";
        for (int i = 0; i < palette.Count; i++)
            Swatches.Add(new ColorSwatch(i, palette[i]));
        // This builds the list and selects the first entry, so the editor starts filled when the
        // chart has any indicators.
        Refresh(0);
    }

    public string Title { get; }

    public ObservableCollection<IndicatorListItem> Items { get; } = [];

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasSelection), nameof(EditorTitle), nameof(HasParams))]
    private IndicatorListItem? _selected;

    /// <summary>The numbers of the selected entry, as the editor shows and will
    /// store them - one field per <see cref="IndicatorConfig.ParamsOf"/> entry.</summary>
    public ObservableCollection<IndicatorParamField> Params { get; } = [];

    public bool HasSelection => Selected is not null;
    public bool HasParams => Params.Count > 0;

    /// <summary>The palette to colour this indicator in.</summary>
    public ObservableCollection<ColorSwatch> Swatches { get; } = [];

    [ObservableProperty] private int _colorIndex;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>What the last Apply left in the chart, in words, so a click that
    /// changed nothing is not mistaken for one that did nothing.</summary>
    [ObservableProperty] private string? _saved;

    public bool HasError => Error is not null;
    public bool IsEmpty => Items.Count == 0;

    /// <summary>The editor's own heading - what the indicator is, which is what
    /// was clicked.</summary>
    public string EditorTitle => Selected?.Name ?? "";

    /// <summary>The chart's entry for the selected row, if it is still there.</summary>
    private IndicatorConfig? Current
    {
        get
        {
            var s = Selected;
            // The row's index can be past the end once the chart model has lost entries, so the
            // lookup is skipped rather than thrown.
            if (s is null || s.Index >= _model.Indicators.Count) return null;
            return _model.Indicators[s.Index];
        }
    }

    private void Refresh(int select)
    {
        // Cleared first: the rebuilt row at the same index can equal the old one, and the editor
        // must still reload from the entry now there.
        Selected = null;
        Items.Clear();
        for (int i = 0; i < _model.Indicators.Count; i++)
        {
            var added = _model.Indicators[i];
            Items.Add(new IndicatorListItem(
                i, added.Label,
                IndicatorConfig.DisplayName(added.Kind),
                added.IsOverlay ? "Price chart" : "Own window"));
        }
        // The selection is clamped into the new list, so after removing the last row the one above
        // it is picked, e.g. index 4 of 4 rows becomes 3. An empty list leaves nothing selected.
        Selected = Items.Count == 0 ? null : Items[Math.Clamp(select, 0, Items.Count - 1)];
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void PickColor(int index) => ColorIndex = index;

    [RelayCommand]
    private void ApplyChanges() => Apply();

    /// <summary>
    /// Build the selected entry's value from the editor's numbers and the chosen
    /// colour, and put it on the chart. The field faults come first; then the
    /// kind's own check.
    /// </summary>
    public bool Apply()
    {
        // This is cleared first, so a failed Apply never leaves the message of an earlier success
        // showing.
        Saved = null;
        var current = Current;
        var selected = Selected;
        if (current is null || selected is null) return false;
        // The colour goes onto a copy first, and the numbers are laid over it one by one, so the
        // chart entry is untouched until every check passes.
        var built = current with { ColorIndex = ColorIndex };

        // Every field is checked first, each against its own range, so a later
        // slip does not hide an earlier one.
        bool fine = true;
        foreach (var f in Params)
        {
            f.Error = null;
            // The text is read with the invariant culture, so a comma is never taken as a decimal
            // point. NaN and infinities parse but are refused here.
            if (!double.TryParse(f.Text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double v)
                || double.IsNaN(v) || double.IsInfinity(v))
            {
                f.Error = "Enter a number.";
                fine = false;
                continue;
            }
            // Fields with no decimals take only whole values, e.g. 14.5 is refused while 14.0
            // passes.
            if (f.Param.Decimals == 0 && v != Math.Floor(v))
            {
                f.Error = "Enter a whole number.";
                fine = false;
                continue;
            }
            if (v < f.Param.Min || v > f.Param.Max)
            {
                f.Error = $"From {f.Param.Format(f.Param.Min)} to {f.Param.Format(f.Param.Max)}.";
                fine = false;
                continue;
            }
            built = f.Param.Set(built, v);
        }
        // The kind's own check runs only once every field is in range, so its message never covers
        // a field fault.
        if (!fine) { Error = "Fix the marked fields."; return false; }

        var problem = built.Problem();
        if (problem is not null) { Error = problem; return false; }
        Error = null;

        _model.ReplaceIndicator(selected.Index, built);
        // The list is rebuilt from the model and the same position is selected again, which
        // reloads the editor from the stored entry.
        Refresh(selected.Index);
        Saved = "Applied to the chart.";
        return true;
    }

    [RelayCommand]
    private void Defaults()
    {
        var current = Current;
        if (current is null) return;
        // The defaults keep the entry's stored colour. Only the fields are reset, and nothing
        // reaches the chart until Apply.
        var fresh = IndicatorConfig.Default(current.Kind, current.ColorIndex);
        foreach (var f in Params)
        { f.Text = f.Param.Format(f.Param.Get(fresh)); f.Error = null; }
        Error = null;
    }

    [RelayCommand]
    private void RemoveSelected() => Remove();

    /// <summary>Remove the selected entry and select the nearest so arrow-key
    /// users are not thrown back to the top of the list.</summary>
    public void Remove()
    {
        if (Selected is null) return;
        int at = Selected.Index;
        _model.RemoveIndicatorAt(at);
        Refresh(at);
    }

    /// <summary>
    /// Any change of row drops the editor's fields, errors and saved note, so nothing typed for one
    /// entry can be applied to another.
    /// </summary>
    partial void OnSelectedChanged(IndicatorListItem? value)
    {
        Params.Clear();
        Error = null;
        Saved = null;
        var current = Current;
        if (current is null)
        {
            // This is raised by hand because clearing the field collection raises no change for
            // this property.
            OnPropertyChanged(nameof(HasParams));
            return;
        }
        foreach (var p in IndicatorConfig.ParamsOf(current.Kind))
            Params.Add(new IndicatorParamField(p, p.Format(p.Get(current))));
        // The stored colour index is wrapped into the palette, e.g. 7 with 5 swatches shows swatch
        // 2. An empty palette keeps it unchanged.
        ColorIndex = Swatches.Count == 0 ? current.ColorIndex
            : current.ColorIndex % Swatches.Count;
        // This is called directly because setting an equal value raises no change, and the swatch
        // marks would otherwise stay on the previous row's colour.
        OnColorIndexChanged(ColorIndex);
        OnPropertyChanged(nameof(HasParams));
    }

    partial void OnColorIndexChanged(int value)
    {
        foreach (var s in Swatches)
            s.IsSelected = s.Index == value;
    }
}
