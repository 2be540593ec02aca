namespace LanteZo.Core.Records;

/// <summary>One thing a record reader found worth telling: how much it matters, and what it is.</summary>
public sealed record RecordFinding(string Severity, string Text);
