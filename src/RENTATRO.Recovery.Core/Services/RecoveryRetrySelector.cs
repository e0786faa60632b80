/*
 * Chooses the entries worth retrying: failed or partial results whose file can still be recovered,
 * with each file listed once under its type's equality.
 */
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

public static class RecoveryRetrySelector
{
    public static IReadOnlyList<DeletedFileEntry> SelectRetryable(IEnumerable<RecoveryResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        return results
            .Where(result => (!result.Success || result.IsPartial) && result.File.CanRecover)
            .Select(result => result.File)
            .Distinct()
            .ToArray();
    }
}
