namespace LanteZo.Core.Archives;

/// <summary>The kind byte of one control record carried in Control frames.</summary>
public enum ArchiveControlRecord : byte
{
    AssessmentRequest = 1,
    Catalog = 2,
    Member = 3,
    FolderWitnesses = 4,
    TransformRequest = 5,
    TransformInput = 6,
    TransformEdit = 7,
    TransformAddition = 8,
    Receipt = 9,
    Request = AssessmentRequest,
}
