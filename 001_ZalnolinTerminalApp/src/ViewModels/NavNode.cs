using System.Collections.Generic;
using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One row in the navigator tree: a folder, or an indicator inside one.</summary>
public sealed record NavNode(
    string Title,
    string? Detail,
    string Icon,
    IReadOnlyList<NavNode> Children,
    IndicatorKind? Indicator = null)
{
    /// <summary>
    /// Every node starts open, so folders show their indicators without a click; init lets a caller
    /// start one closed.
    /// </summary>
    public bool IsExpanded { get; init; } = true;
}
