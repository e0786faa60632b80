using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Agrupa resultados recuperados que comparten SHA-256. La coincidencia es
/// exacta: no compara nombres, tamaños ni firmas aproximadas.
/// </summary>
public static class RecoveryDuplicateAnalyzer
{
    /// <summary>
    /// Busca duplicados entre los archivos escritos en el lote actual.
    /// </summary>
    public static IReadOnlyList<RecoveryDuplicateGroup> FindExactDuplicates(
        IEnumerable<RecoveryResult> results)
    {
        // Hashes compare case-insensitively, so upper- and lower-case spellings of one digest
        // share a group, and the output key is upper-cased. Larger groups come first, with ties
        // broken by ordinal hash order. A group is returned only when it has at least two paths.
        ArgumentNullException.ThrowIfNull(results);

        // Solo participan archivos escritos con éxito y con SHA-256 calculado.
        return results
            .Where(r => r.Success && r.OutputPath is not null &&
                        !string.IsNullOrWhiteSpace(r.Validation?.Sha256))
            .GroupBy(r => r.Validation!.Sha256!, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => new RecoveryDuplicateGroup(
                group.Key.ToUpperInvariant(),
                group.Select(r => r.OutputPath!)
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .OrderByDescending(group => group.Paths.Count)
            .ThenBy(group => group.Sha256, StringComparer.Ordinal)
            .ToArray();
    }
}

/// <summary>
/// Un contenido recuperado y las rutas donde apareció con el mismo SHA-256.
/// </summary>
public sealed record RecoveryDuplicateGroup(
    string Sha256,
    IReadOnlyList<string> Paths);
