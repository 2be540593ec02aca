namespace LanteZo.Archives.Writing;

/// <summary>What a RAR5 password check value says about the derived keys.</summary>
internal enum Rar5PasswordCheck
{
    Match,
    IncorrectPassword,
    CorruptCheckData,
}
