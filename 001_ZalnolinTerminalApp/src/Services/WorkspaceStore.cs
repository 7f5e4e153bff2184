using System.Collections.Generic;
using System.Text.Json;

namespace Zalnolin.Terminal.App.Services;

/// <summary>Persisted panel visibility (Terminal feature set).</summary>
public sealed record PanelState(
    bool MarketWatch = true,
    bool Navigator = true,
    bool DataWindow = false,
    bool Toolbox = true,
    bool Toolbar = true,
    bool StatusBar = true);

/// <summary>The full terminal workspace: open charts with per-chart settings, panels, layout.</summary>
public sealed record Workspace(
    System.Collections.Generic.IReadOnlyList<ChartState> Charts,
    int Selected = 0,
    bool ShowTradePanel = true,
    bool ShowTradeLines = true,
    bool Crosshair = true,
    int ToolboxTab = 0,
    string? Theme = null,
    double Width = 0, double Height = 0,
    bool Maximized = false,
    string? Profile = null,
    bool Tiled = false,
    bool Sounds = true,
    PanelState? Panels = null);
