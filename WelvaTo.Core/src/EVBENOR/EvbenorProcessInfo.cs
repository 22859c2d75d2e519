namespace WelvaTo.Core.EVBENOR;

/// <summary>Ein laufender EVBENOR- oder MelnoNia-Prozess auf diesem Host.</summary>
/// <param name="IsOwnProcess">true für den Prozess, der die Abfrage stellt.</param>
public sealed record EvbenorProcessInfo(int ProcessId, string Name, bool IsOwnProcess);
