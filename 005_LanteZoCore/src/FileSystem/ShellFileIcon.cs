namespace LanteZo.Core.FileSystem;

// The fields a shell icon is derived from: the file and index of the icon,
// the path it stands for, whether that is a folder, and the known folder it
// may be. Equal fields are the same icon.
public sealed record ShellFileIcon(string IconFile, int IconIndex, string TargetPath, bool TargetIsDirectory, Guid? KnownFolder = null);
