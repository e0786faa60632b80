/*
 * Writes a sha256sum-style manifest for the recovered files. Only successful results that have
 * both an output path and a hash are included. It picks an unused timestamped name, writes header
 * comments, one hash line per file and an optional duplicate summary into a .partial file, forces
 * that file to disk and renames it into place. It returns null, and creates nothing, when no
 * result qualifies.
 */
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Genera un manifiesto SHA-256 de los archivos recuperados en formato
/// compatible con <c>sha256sum -c</c>. A diferencia del informe JSON, este
/// archivo puede copiarse a una unidad independiente sin depender de WELNETIX BIOS
/// Recovery para verificar el contenido.
/// </summary>
public static class RecoveryIntegrityManifestService
{
    public static async Task<string?> WriteAsync(
        string destinationRoot,
        IEnumerable<RecoveryResult> results,
        CancellationToken cancellationToken = default)
    {
        var hashed = results
            .Where(r => r.Success && r.OutputPath is not null && r.Validation?.Sha256 is not null)
            .ToArray();
        if (hashed.Length == 0) return null;

        Directory.CreateDirectory(destinationRoot);
        var baseName = $"WELNETIX-Recovery-SHA256-{DateTime.Now:yyyyMMdd-HHmmss}";
        var path = Path.Combine(destinationRoot, baseName + ".txt");
        var duplicateIndex = 2;
        // The timestamp only resolves to the second, so a second manifest written in the same
        // second becomes ...-2.txt, then ...-3.txt, and so on.
        while (File.Exists(path))
        {
            path = Path.Combine(destinationRoot, $"{baseName}-{duplicateIndex}.txt");
            duplicateIndex++;
        }

        var temporary = path + ".partial";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            await using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                await writer.WriteLineAsync("# WELNETIX BIOS Recovery - manifiesto SHA-256");
                await writer.WriteLineAsync($"# Generado UTC: {DateTimeOffset.UtcNow:O}");
                foreach (var result in hashed)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // sha256sum -c needs each entry on one line, so carriage returns and line
                    // feeds in a path become underscores; the asterisk before the path marks
                    // binary mode.
                    var relative = Path.GetRelativePath(destinationRoot, result.OutputPath!)
                        .Replace('\r', '_')
                        .Replace('\n', '_');
                    await writer.WriteLineAsync(result.Validation!.Sha256 + " *" + relative);
                }

                var duplicateGroups = RecoveryDuplicateAnalyzer.FindExactDuplicates(hashed);
                if (duplicateGroups.Count > 0)
                {
                    await writer.WriteLineAsync("#");
                    await writer.WriteLineAsync($"# Grupos de duplicados exactos: {duplicateGroups.Count}");
                    foreach (var group in duplicateGroups)
                        await writer.WriteLineAsync($"# DUPLICADO {group.Sha256}: {group.Paths.Count} archivos");
                }
                // The writer's buffer has to reach the stream before the flush to disk, otherwise
                // the last lines might not be on disk when the file is renamed.
                await writer.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path);
            return path;
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure or cancellation
            // this removes the leftover, and delete errors are swallowed so the original exception
            // still surfaces.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }
}
