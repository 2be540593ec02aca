namespace LanteZo.Core.State;

/// <summary>A state file's model: it carries the schema it was written with.</summary>
public interface IVersionedState
{
    int SchemaVersion { get; set; }
}
