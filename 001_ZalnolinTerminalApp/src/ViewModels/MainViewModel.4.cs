/*
 * Handles the status-bar notice, the per-frame refresh of open trade panels, update checks, and
 * the saving and loading of layouts, profiles and chart templates. SetNotice sets Notice,
 * NoticeTone and a deadline in _noticeUntil, and ApplyTradingFrame clears the notice once the
 * frame time reaches that deadline. Every layout command goes through _workspaceStore, which stays
 * null until InitWorkspace runs, and each one returns early without it. CaptureWorkspace and
 * ApplyWorkspace turn the open screen into a Workspace snapshot and back again; restore, exit,
 * profile switching and restart-to-update all use them. Confirmations and name prompts go through
 * Dialogs, and when Dialogs is absent the answer counts as no.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels.Trading;
using Zalnolin.Terminal.Charts;
using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Market;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shows a short message near the top of the screen. Warnings and errors stay
    /// until the next message; the rest go away after eight seconds. Saying why an
    /// order was refused is the whole point—silence there looks like the terminal is
    /// ignoring the trader. The tone sound is chosen from the tone unless one is given.
    /// </summary>
    private void SetNotice(ResultTone tone, string text, SoundKind? sound = null)
    {
        // An explicit sound wins. Otherwise Success plays Done, Refused plays Refused, and any
        // other tone falls to Unknown.
        PlaySound(sound ?? tone switch
        {
            ResultTone.Success => SoundKind.Done,
            ResultTone.Refused => SoundKind.Refused,
            _ => SoundKind.Unknown,
        });
        NoticeTone = tone;
        Notice = text;
        // Only Success gets a real deadline: at now = 1,000,000 ms it expires at 1,008,000. Every
        // other tone gets long.MaxValue, so the check in ApplyTradingFrame never passes and the
        // text stays until another notice replaces it.
        _noticeUntil = tone == ResultTone.Success ? Time.GetUtcNow().ToUnixTimeMilliseconds() + 8000 : long.MaxValue;
    }

    private async Task<bool> AskAsync(ConfirmRequest request)
    {
        // Dialogs is read once into a local, so the null check and the call use the same instance.
        // Without dialogs the result is false, so any action guarded by a confirmation is skipped.
        var d = Dialogs;
        return d != null && await d.ConfirmAsync(request);
    }

    /// <summary>
    /// Refreshes the part of the screen that depends on quotes and the account at
    /// the moment.
    /// </summary>
    private void ApplyTradingFrame(long now, bool accountChanged)
    {
        if (_live.Count > 0)
        {
            // Positions are fetched only when the account changed; otherwise the value is null and
            // OnAccount is skipped for this frame.
            var positions = accountChanged ? Session.Account.Current?.Positions : null;
            // The loop runs over a copy, so a panel that opens or closes other live items during
            // OnQuote does not disturb the enumeration.
            foreach (var it in _live.ToArray())
            {
                it.OnQuote(Session.Quotes.Get(it.QuoteSymbol.Index));
                if (positions != null && it is TradeEditViewModel t) t.OnAccount(positions);
            }
        }
        // This is the only place a notice expires. Its timing depends on `now` being on the same
        // millisecond clock as the deadline set in SetNotice.
        if (Notice != null && now >= _noticeUntil) Notice = null;
    }

    /// <summary>
    /// Only the first character is uppercased, so "buy" becomes "Buy". An empty string is returned
    /// unchanged instead of indexing past the end.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // -- updates --------------------------------------------------------

    public IUpdater Updater { get; set; } = new NoUpdater();

    public string VersionText => ClientVersion.Text(ClientVersion.Current);

    /// <summary>
    /// A non-null Blocked text from the order service is what marks this client as too old.
    /// </summary>
    public string? TooOldText => Session.Orders.Blocked;

    public bool IsTooOld => TooOldText != null;

    public async Task CheckForUpdatesAsync(bool quiet)
    {
        // While one check is running, further calls return at once; the finally block clears the
        // flag even when the updater throws.
        if (_checking) return;
        _checking = true;
        try
        {
            var result = await Updater.CheckAndDownloadAsync();
            // With quiet set, every outcome except Ready stays silent. A downloaded update is
            // always announced.
            switch (result.Status)
            {
                case Services.UpdateStatus.Ready:
                    UpdateVersion = result.Version;
                    UpdateReady = true;
                    SetNotice(ResultTone.Success, $"Version {result.Version} is ready. Restart to update when it suits you (status bar).");
                    return;
                case Services.UpdateStatus.UpToDate:
                    if (!quiet) SetNotice(ResultTone.Success, $"This is the newest version ({VersionText}).");
                    return;
                case Services.UpdateStatus.Off:
                    if (!quiet) SetNotice(ResultTone.Refused, "Updates work in a copy installed with the Tidegate Pro installer. This copy was not.");
                    return;
                case Services.UpdateStatus.Failed:
                    if (!quiet) SetNotice(ResultTone.Refused, $"Could not check for updates: {result.Message}");
                    return;
            }
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Started from the menu, so every outcome is reported.
    /// </summary>
    [RelayCommand]
    private Task CheckForUpdates() => CheckForUpdatesAsync(quiet: false);

    [RelayCommand]
    private async Task RestartToUpdate()
    {
        // The restart needs a downloaded update and a confirmed dialog. The layout is saved before
        // RestartToApply so the restarted terminal can restore it.
        if (!UpdateReady) return;
        if (!await AskAsync(new ConfirmRequest("Restart to update",
            $"Close the terminal, install version {UpdateVersion} and start it again? " +
            "Your positions and orders stay on the server. If you sent a request a moment ago, check its result after the restart.",
            "Restart")))
            return;
        SaveWorkspace();
        Updater.RestartToApply();
    }

    /// <summary>
    /// The suffix is added only when the updater reports it is not available.
    /// </summary>
    [RelayCommand]
    private void ShowAbout()
        => SetNotice(ResultTone.Success, $"Tidegate Pro {VersionText}{(Updater.Available ? "" : " · updates off in this copy")}");

    // -- workspace profiles and templates -------------------------------

    /// <summary>
    /// Every saved profile for this account, and every chart template. The
    /// collections exist from the start so the toolbar never sees a null list;
    /// RefreshLists fills them once the store is known in InitWorkspace.
    /// </summary>
    public ObservableCollection<string> Profiles { get; }

    /// <summary>
    /// Filled by RefreshLists in the same way as Profiles.
    /// </summary>
    public ObservableCollection<string> Templates { get; }

    /// <summary>Shown in the toolbar and the workspace menu ("Profile: trader").</summary>
    public string ProfileText => CurrentProfile is { } p ? "Profile: " + p : "";

    /// <summary>
    /// The layout restored at start. Null until a restore has found something.
    /// </summary>
    public Workspace? RestoredWorkspace { get; private set; }

    /// <summary>Where the window is, right now; set by the view.</summary>
    public Func<WindowInfo?>? WindowInfo { get; set; }

    private void InitWorkspace(WorkspaceStore store)
    {
        _workspaceStore = store;
        // The lists are filled right away, so the menus reflect the store as soon as it is known.
        RefreshLists();
    }

    /// <summary>
    /// With no store, both lists are synced to empty arrays and both Has flags become false.
    /// </summary>
    private void RefreshLists()
    {
        Sync(Profiles, _workspaceStore?.Profiles(ObjectStoreKey) ?? Array.Empty<string>());
        Sync(Templates, _workspaceStore?.Templates() ?? Array.Empty<string>());
        HasProfiles = Profiles.Count > 0;
        HasTemplates = Templates.Count > 0;
    }

    // Comparing first avoids resetting the list when nothing changed.
    private static void Sync(ObservableCollection<string> target, IReadOnlyList<string> items)
    {
        // The comparison is order-sensitive: the same names in a different order still rebuild the
        // list.
        if (target.SequenceEqual(items)) return;
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    /// <summary>
    /// The indicators are copied into a new array, so later edits to the chart's indicator list do
    /// not change a look that was already captured.
    /// </summary>
    public static ChartLook LookOf(ChartTabViewModel t) => new ChartLook(
        t.ChartType, [.. t.Model.Indicators], t.Model.ShowGrid, t.Model.ShowVolumes, t.Model.ShowSeparators,
        t.Model.BarSpacing);
    /// <summary>
    /// Indicators are cleared first, so a look replaces the chart's indicators instead of adding to
    /// them.
    /// </summary>
    public static void ApplyLook(ChartTabViewModel t, ChartLook look)
    {
        t.ChartType = look.Type;
        t.Model.ClearIndicators();
        foreach (var ind in look.Indicators) t.Model.AddIndicator(ind);
        t.Model.ShowGrid = look.Grid;
        t.Model.ShowVolumes = look.Volumes;
        t.Model.ShowSeparators = look.Separators;
        t.Model.SetBarSpacing(look.BarSpacing);
    }

    /// <summary>
    /// Without window info, the theme is null, the size is 0×0 and the window is saved as not
    /// maximized. If the selected chart is not found, IndexOf gives -1, which Math.Max turns into
    /// 0.
    /// </summary>
    public Workspace CaptureWorkspace()
    {
        var info = WindowInfo?.Invoke();
        return new Workspace(
            Charts.Select(c => new ChartState(c.Symbol.Name, c.Timeframe, LookOf(c))).ToArray(),
            SelectedChart is { } sel ? Math.Max(0, Charts.IndexOf(sel)) : 0,
            ShowTradePanel, ShowTradeLines, CrosshairOn, SelectedToolboxTab,
            info?.Theme, info?.Width ?? 0, info?.Height ?? 0, info?.Maximized ?? false,
            CurrentProfile, Tiled, SoundsOn, CapturePanels());
    }

    /// <summary>Replaces what is open with a saved layout (boot, profile switch).</summary>
    public void ApplyWorkspace(Workspace w)
    {
        // Charts are closed through the command and over a copy, because closing removes them from
        // Charts.
        DrawTool = null;
        foreach (var c in Charts.ToList()) CloseChartCommand.Execute(c);
        // A saved chart whose symbol is not in the catalog is skipped, so fewer charts may open
        // than were saved.
        foreach (var c in w.Charts)
            if (Session.Catalog.TryGet(c.Symbol, out var sym))
                OpenChart(sym, c.Timeframe, c.Look.Type, c.Look);
        // Because of skipped charts, the saved index is clamped: with Selected = 4 and three
        // charts open, index 2 is chosen.
        SelectedChart = Charts.Count == 0 ? null : Charts[Math.Clamp(w.Selected, 0, Charts.Count - 1)];
        ShowTradePanel = w.ShowTradePanel;
        ShowTradeLines = w.ShowTradeLines;
        CrosshairOn = w.Crosshair;
        SelectedToolboxTab = w.ToolboxTab;
        Tiled = w.Tiled;
        SoundsOn = w.Sounds;
        ApplyPanels(w.Panels);
        RefreshToolbar();
    }

    /// <summary>Restores the last session when there is one. False means a first run.</summary>
    public bool RestoreWorkspace()
    {
        // A missing store, no saved layout, or a layout with zero charts all count as a first run.
        if (_workspaceStore?.LoadCurrent(ObjectStoreKey) is not { Charts.Count: > 0 } w) return false;
        ApplyWorkspace(w);
        RestoredWorkspace = w;
        var p = w.Profile;
        // The saved profile name is kept only if that profile still exists; the check is
        // case-sensitive.
        CurrentProfile = p != null && Profiles.Contains(p) ? p : null;
        return true;
    }

    /// <summary>On app exit: remember what is open, and save the active profile over itself.</summary>
    public void SaveWorkspace()
    {
        if (_workspaceStore == null) return;
        var w = CaptureWorkspace();
        _workspaceStore.SaveCurrent(ObjectStoreKey, w);
        // Besides the current layout, the active profile is overwritten with the same snapshot.
        if (CurrentProfile is { } p) _workspaceStore.SaveProfile(ObjectStoreKey, p, w);
    }

    private async Task<string?> AskNameAsync(string title, string initial)
    {
        var dialogs = Dialogs;
        if (dialogs == null) return null;
        // A null answer means the dialog was cancelled. The name is trimmed before NameProblem
        // checks it, and a problem shows a notice and cancels the save.
        var name = await dialogs.AskTextAsync(title, "Name (letters, digits, spaces, dots, dashes, underscores)", initial);
        if (name == null) return null;
        name = name.Trim();
        if (WorkspaceStore.NameProblem(name) is { } problem)
        {
            SetNotice(ResultTone.Refused, $"{title}: {problem} Nothing was saved.");
            return null;
        }
        return name;
    }

    /// <summary>Saves the open charts under a name, on top of this account's profiles.</summary>
    [RelayCommand]
    public async Task SaveProfileAs()
    {
        // Confirmation is asked only when a different profile already has this name, compared
        // case-insensitively. Saving again under the current profile's name overwrites it without
        // asking.
        if (_workspaceStore == null || await AskNameAsync("Save profile", CurrentProfile ?? "") is not { } name) return;
        if (Profiles.Contains(name, StringComparer.OrdinalIgnoreCase)
            && !string.Equals(name, CurrentProfile, StringComparison.OrdinalIgnoreCase)
            && !await AskAsync(new ConfirmRequest("Replace profile",
                $"A profile named \"{name}\" exists. Replace it with the charts open now?", "Replace")))
            return;
        if (!_workspaceStore.SaveProfile(ObjectStoreKey, name, CaptureWorkspace()))
        {
            SetNotice(ResultTone.Refused, $"Profile \"{name}\" could not be saved.");
            return;
        }
        // The casing already stored in the old list is reused when it matches; a new name keeps
        // its typed form. The lists are refreshed afterwards.
        CurrentProfile = Profiles.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        RefreshLists();
        SetNotice(ResultTone.Success, $"Profile \"{name}\" saved.");
    }

    /// <summary>Saves the layout being left first, then opens the chosen one.</summary>
    [RelayCommand]
    public void LoadProfile(string? name)
    {
        if (_workspaceStore == null || name == null) return;
        // When a profile cannot be read, the lists are refreshed so the menu matches what the
        // store now holds.
        if (_workspaceStore.LoadProfile(ObjectStoreKey, name) is not { } w)
        {
            SetNotice(ResultTone.Refused, $"Profile \"{name}\" could not be read.");
            RefreshLists();
            return;
        }
        // The layout being left is saved only when switching to a different name. Reloading the
        // current profile drops unsaved changes.
        if (CurrentProfile is { } p && !string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
            _workspaceStore.SaveProfile(ObjectStoreKey, p, CaptureWorkspace());
        ApplyWorkspace(w);
        CurrentProfile = name;
    }

    [RelayCommand]
    public async Task DeleteProfile(string? name)
    {
        if (_workspaceStore == null || name == null) return;
        if (!await AskAsync(new ConfirmRequest("Delete profile",
                $"Delete the profile \"{name}\"? The charts open now stay open.", "Delete", Danger: true))) return;
        _workspaceStore.DeleteProfile(ObjectStoreKey, name);
        // The current profile is cleared when the deleted name matches it, ignoring case.
        if (string.Equals(CurrentProfile, name, StringComparison.OrdinalIgnoreCase)) CurrentProfile = null;
        RefreshLists();
    }

    /// <summary>Stores the selected chart's look as a template. "default" becomes what new charts open with.</summary>
    [RelayCommand]
    public async Task SaveTemplate()
    {
        // A template comes from the selected chart, so with no chart selected nothing is asked.
        if (_workspaceStore == null || SelectedChart is not { } chart
            || await AskNameAsync("Save chart template", "") is not { } name) return;
        // Unlike profiles, an existing template name always asks before replacing.
        if (Templates.Contains(name, StringComparer.OrdinalIgnoreCase)
            && !await AskAsync(new ConfirmRequest("Replace template",
                $"A template named \"{name}\" exists. Replace it?", "Replace")))
            return;
        if (!_workspaceStore.SaveTemplate(name, LookOf(chart)))
        {
            SetNotice(ResultTone.Refused, $"Template \"{name}\" could not be saved.");
            return;
        }
        RefreshLists();
        // Saving under DefaultTemplate gets its own message, because DefaultLook reads that
        // template for new charts.
        SetNotice(ResultTone.Success, string.Equals(name, DefaultTemplate, StringComparison.OrdinalIgnoreCase)
            ? "Template \"default\" saved: new charts open with it."
            : $"Template \"{name}\" saved.");
    }

    [RelayCommand]
    public void ApplyTemplate(string? name)
    {
        if (_workspaceStore == null || name == null || SelectedChart is not { } chart) return;
        if (_workspaceStore.LoadTemplate(name) is not { } look)
        {
            SetNotice(ResultTone.Refused, $"Template \"{name}\" could not be read.");
            RefreshLists();
            return;
        }
        ApplyLook(chart, look);
        // The toolbar is refreshed so it shows the chart type and settings the template just
        // applied.
        RefreshToolbar();
    }

    [RelayCommand]
    public async Task DeleteTemplate(string? name)
    {
        if (_workspaceStore == null || name == null) return;
        if (!await AskAsync(new ConfirmRequest("Delete template",
                $"Delete the chart template \"{name}\"? Charts that use it stay as they are.", "Delete", Danger: true))) return;
        _workspaceStore.DeleteTemplate(name);
        RefreshLists();
    }

    /// <summary>
    /// Returns null when there is no store or no template under DefaultTemplate.
    /// </summary>
    private ChartLook? DefaultLook() => _workspaceStore?.LoadTemplate(DefaultTemplate);
}
