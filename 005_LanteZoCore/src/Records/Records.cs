/*
 * Holds immutable records for observed facts. Each ObservedFact pairs a value with its state,
 * scope, source and an optional reason, is built through Known or Unavailable, and is read through
 * Describe or deconstruction. FileDetailsTargetCheck carries one such fact for a file kind,
 * alongside the resolved path and the time of the check.
 */
namespace LanteZo.Core.Records;

public sealed record ObservedFact<T>
{
    private readonly FactState state;
    private readonly T value;
    private readonly FactScope scope;
    private readonly string source;
    private readonly string? reason;

    public ObservedFact(FactState State, T Value, FactScope Scope, string Source, string? Reason = null)
    {
        state = State;
        value = Value;
        scope = Scope;
        source = Source;
        reason = Reason;
    }

    public FactState State { get => state; init => state = value; }
    /// <summary>
    /// The field needs "this." here because the init accessor's implicit value parameter shadows
    /// it.
    /// </summary>
    public T Value { get => this.value; init => this.value = value; }
    public FactScope Scope { get => scope; init => scope = value; }
    public string Source { get => source; init => source = value; }
    public string? Reason { get => reason; init => reason = value; }

    public static ObservedFact<T> Known(T value, FactScope scope, string source) =>
        new(FactState.Known, value, scope, source);

    /// <summary>
    /// Stores default for Value, so readers must check State before using Value.
    /// </summary>
    public static ObservedFact<T> Unavailable(
        FactState state,
        FactScope scope,
        string source,
        string reason) => new(state, default!, scope, source, reason);

    public string Describe(Func<T, string>? format = null)
    {
        // A Known fact with a null value fails this pattern and falls through to the state text.
        if (State is FactState.Known && Value is T known)
        {
            return format != null
                ? format(known)
                : Convert.ToString(known, System.Globalization.CultureInfo.CurrentCulture) ?? "";
        }

        // Yields the state name, adding ": " and the reason only when the reason is non-empty.
        return State + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason);
    }

    public void Deconstruct(out FactState State, out T Value, out FactScope Scope, out string Source, out string? Reason)
    {
        State = this.State;
        Value = this.Value;
        Scope = this.Scope;
        Source = this.Source;
        Reason = this.Reason;
    }
}

public sealed record DetailsIdentity(string Device, string Object);

public sealed record FileDetailsTargetCheck(
    string ResolvedPath,
    DateTimeOffset CheckedAt,
    ObservedFact<FileObjectKind> Kind);
