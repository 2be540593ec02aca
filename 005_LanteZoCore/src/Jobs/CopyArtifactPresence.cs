namespace LanteZo.Core.Jobs;

/// <summary>What stands at the path of a recorded copy artifact now. Several names stand for one answer,
/// as the screens that show them call it.</summary>
public enum CopyArtifactPresence
{
    /// <summary>The path is missing, or what is there cannot be identified.</summary>
    Unavailable,
    /// <summary>The recorded object is there, by identity and birth time.</summary>
    RecordedObject,
    /// <summary>Another object occupies the path.</summary>
    Occupied,

    RecordedExists = RecordedObject,
    DifferentObject = Occupied,
}

/// <summary>What stands at the path of a folder a copy created. Several names stand for one answer, as the
/// screens that show them call it.</summary>
public enum CopyDirectoryPresence
{
    /// <summary>The path is missing, linked, or what is there cannot be identified.</summary>
    Unavailable,
    /// <summary>The recorded folder is there.</summary>
    Same,
    /// <summary>Another folder occupies the path.</summary>
    New,

    RecordedObject = Same,
    RecordedExists = Same,
    RecordedObserved = Same,
    Occupied = New,
    DifferentObject = New,
    DifferentOccupant = New,
}
