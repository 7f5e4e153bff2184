namespace Zalnolin.Terminal.Core.State;

/// <summary>Severity of a journal entry.</summary>
public enum JournalLevel { Info, Warning, Error }
