namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Progreso del escaneo profundo por firmas.
/// </summary>
public sealed record DeepScanProgressInfo(long ScannedBytes, long TotalBytes, int FoundCount, long UnreadableBytes, int ReadErrors);
