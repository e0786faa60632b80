/*
 * Describes one deleted file, or one raw candidate, found by a scanner. It carries where the data
 * lies (extents, resident bytes or a raw offset) and the flags that decide whether it can be read
 * back. The computed properties turn those flags into a recoverability verdict, a priority score
 * and Spanish labels for display.
 */
namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Entrada eliminada (o candidato RAW) encontrada por un escáner, con lo necesario para recuperarla.
/// </summary>
public sealed class DeletedFileEntry
{
    public long RecordNumber { get; init; }

    public long ParentRecordNumber { get; init; }

    public string Name { get; init; } = string.Empty;

    public string OriginalPath { get; set; } = string.Empty;

    public string SourceDrive { get; init; } = string.Empty;

    public string Extension { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public DateTime? ModifiedUtc { get; init; }

    public bool IsDirectory { get; init; }

    public bool HasResidentData { get; init; }

    public byte[]? ResidentData { get; init; }

    public int ClusterSize { get; init; }

    public long DataRegionOffset { get; init; }

    /// <summary>
    /// Defaults to empty, so CanRecover can read Count without a null check.
    /// </summary>
    public IReadOnlyList<RecoveryExtent> DataExtents { get; init; } = [];

    public bool IsCompressed { get; init; }

    public bool IsEncrypted { get; init; }

    public bool IsSparse { get; init; }

    public bool HasUnresolvedAttributeList { get; init; }

    public bool IsDeepScanResult { get; init; }

    public long RawOffset { get; init; }

    public ClusterRecoveryHealth ClusterHealth { get; init; }

    public string ClusterHealthDetail { get; init; } = string.Empty;

    public string FileSystem { get; init; } = "NTFS";

    /// <summary>
    /// Marcado en la interfaz para incluirlo en la recuperación.
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// A deep-scan result counts as recoverable even without extents. A directory, or a compressed
    /// or encrypted entry, never does.
    /// </summary>
    public bool CanRecover =>
        !IsDirectory && !IsCompressed && !IsEncrypted && !HasUnresolvedAttributeList &&
        (IsDeepScanResult || HasResidentData || DataExtents.Count > 0);

    /// <summary>
    /// Any health value other than the three listed scores 50.
    /// </summary>
    public int RecoveryPriorityScore => !CanRecover
        ? 0
        : ClusterHealth switch
        {
            ClusterRecoveryHealth.Excellent => 100,
            ClusterRecoveryHealth.Possible => 75,
            ClusterRecoveryHealth.HighRisk => 25,
            _ => 50
        };

    /// <summary>
    /// Scores of 100 and 75 are "Alta", 50 is "Media" and 25 is "Baja". Non-recoverable entries are
    /// caught first, so their score of 0 never reaches "Baja".
    /// </summary>
    public string RecoveryPriority => !CanRecover
        ? "No recuperable"
        : RecoveryPriorityScore >= 75 ? "Alta" : RecoveryPriorityScore >= 50 ? "Media" : "Baja";

    /// <summary>
    /// Directories and entries with an unresolved attribute list fall into "Sin datos suficientes",
    /// together with entries that have no data.
    /// </summary>
    public string RecoveryStatus => CanRecover
        ? "Recuperable"
        : IsCompressed || IsEncrypted ? "Comprimido o cifrado" : "Sin datos suficientes";
}
