namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One row of the alerts list, pre-formatted for humans.</summary>
public sealed record AlertRow(
    long Id,
    string Symbol,
    string Condition,
    string Price,
    string State,
    bool Active,
    bool Triggered,
    bool Enabled);
