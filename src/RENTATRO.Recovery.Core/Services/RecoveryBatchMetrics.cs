/*
 * Adds up the declared sizes of a batch of entries. Negative sizes count as zero, and a total that
 * would overflow is capped at long.MaxValue.
 */
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Métricas del lote de recuperación.
/// </summary>
public static class RecoveryBatchMetrics
{
    public static long SumRequiredBytes(IEnumerable<DeletedFileEntry> files)
    {
        long required = 0;
        foreach (var file in files)
        {
            var size = Math.Max(0, file.SizeBytes);
            if (long.MaxValue - required < size)
                return long.MaxValue;

            required += size;
        }

        return required;
    }
}
