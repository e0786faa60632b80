namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Progreso de un escaneo normal.
/// </summary>
public sealed record ScanProgressInfo(long Processed, long Total, int FoundCount);
