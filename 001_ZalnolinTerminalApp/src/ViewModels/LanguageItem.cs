namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>One entry in the languages menu: a UI language and whether it is the one the
/// terminal is showing.</summary>
public sealed record LanguageItem(string Code, string Label, bool IsChosen);
