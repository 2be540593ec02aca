namespace LanteZo.Core.Jobs;

/// <summary>Asks to begin reading a disk for deleted files. The hold it returns keeps the scan admitted until it
/// is disposed; null, with the reason in <paramref name="refusal"/>, when another scan or the machine's launch
/// guard refuses it.</summary>
public delegate IDisposable? DeviceScanAdmission(out string? refusal);
