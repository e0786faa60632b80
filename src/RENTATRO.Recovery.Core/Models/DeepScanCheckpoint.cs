namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Punto de reanudación del escaneo profundo.
/// </summary>
public sealed record DeepScanCheckpoint(
    int Version,
    string DriveRoot,
    string? VolumeGuid,
    long TotalBytes,
    long NextOffset,
    IReadOnlyList<DeletedFileEntry> Results,
    long UnreadableBytes,
    int ReadErrors,
    DateTimeOffset SavedUtc);
