using System.Text.Json;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Genera un informe JSON estructurado, no editable por el usuario, con el
/// resultado de una sesión de recuperación. Es distinto del registro de
/// auditoría en texto: aquel describe arranques y errores; este resume qué se
/// intentó recuperar y qué salió bien o mal, usando las mismas validaciones de
/// integridad (tamaño real, SHA-256 y coherencia de firma) del mapeo a disco.
/// </summary>
public static class RecoveryForensicReportService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Escribe el informe en <paramref name="destinationRoot"/> y devuelve la
    /// ruta del archivo generado. Nunca sobrescribe un informe anterior: si el
    /// nombre ya existe añade un sufijo incremental.
    /// </summary>
    public static async Task<string> WriteAsync(
        string destinationRoot,
        string? sourceVolume,
        IEnumerable<RecoveryResult> recoveryResults,
        CancellationToken cancellationToken = default)
    {
        // Materialized once so the summary counts, the duplicate analysis and the file list all
        // see the same set, even if the source enumerable is lazy.
        var results = recoveryResults.ToArray();
        var duplicates = RecoveryDuplicateAnalyzer.FindExactDuplicates(results);
        var report = new
        {
            SchemaVersion = 1,
            GeneratedUtc = DateTimeOffset.UtcNow,
            SourceVolume = sourceVolume,
            DestinationRoot = Path.GetFullPath(destinationRoot),
            Summary = new
            {
                Total = results.Length,
                Recovered = results.Count(r => r.Success),
                Validated = results.Count(r => r.Validation?.IsValidated == true),
                Partial = results.Count(r => r.IsPartial),
                Failed = results.Count(r => !r.Success),
                DuplicateGroups = duplicates.Count
            },
            Files = results.Select(r => new
            {
                r.File.Name,
                r.File.OriginalPath,
                r.File.FileSystem,
                r.File.SizeBytes,
                r.File.RecoveryPriority,
                r.File.RecoveryPriorityScore,
                r.Success,
                OutputPath = r.OutputPath is null ? null : Path.GetRelativePath(destinationRoot, r.OutputPath),
                r.Message,
                r.UnreadableBytes,
                r.ReadErrors,
                r.Validation?.SizeMatches,
                r.Validation?.SignatureMatches,
                r.Validation?.Detail,
                r.Validation?.Sha256
            }).ToArray(),
            DuplicateGroups = duplicates.Select(group => new
            {
                group.Sha256,
                Files = group.Paths.Select(d => Path.GetRelativePath(destinationRoot, d)).ToArray()
            }).ToArray()
        };

        Directory.CreateDirectory(destinationRoot);
        // The file name uses local time while the content stamps UTC. A second report in the same
        // second gets "-2", then "-3", and so on.
        var baseName = $"WELNETIX-Recovery-Informe-{DateTime.Now:yyyyMMdd-HHmmss}";
        var path = Path.Combine(destinationRoot, baseName + ".json");
        var duplicateIndex = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(destinationRoot, $"{baseName}-{duplicateIndex}.json");
            duplicateIndex++;
        }

        // Written under a ".partial" name and renamed only when complete, so a report with the
        // final name is never truncated.
        var temporary = path + ".partial";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                await JsonSerializer.SerializeAsync(stream, report, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Forces the data to disk before the rename, so a crash cannot leave a renamed but
                // empty file.
                stream.Flush(flushToDisk: true);
            }
            // Without overwrite, this throws if another writer took the name after the existence
            // check.
            File.Move(temporary, path);
            return path;
        }
        finally
        {
            // Removes a leftover temporary after a failure or cancellation. Cleanup errors are
            // swallowed so the original exception propagates.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }
}
