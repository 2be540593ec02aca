namespace LanteZo.Platform.Windows;

/// <summary>How far one elevated step got.</summary>
public enum ElevatedOutcome { Complete, Partial, Canceled, Unavailable }

/// <summary>
/// What the elevated helper reports for one step of a plan: the step's index, its outcome, a text
/// for the user, and how many items it completed and how many failed.
/// </summary>
public sealed record ElevatedStepResult(int Step, ElevatedOutcome Outcome, string Detail, int Completed, int Failed);
