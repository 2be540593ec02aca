namespace LanteZo.Core.Archives;

/// <summary>What a password protects in the written archive (slot 10).</summary>
public enum ArchiveEncryptionMode
{
    None,
    Data,
    DataAndNames,
    Disabled = None,
    Content = Data,
    ProtectFileData = Data,
    Standard = Data,
    Aes256 = Data,
    Headers = DataAndNames,
    EncryptedMetadata = DataAndNames,
    PasswordAndEncryptNames = DataAndNames,
    ProtectFileDataAndHeader = DataAndNames,
}
