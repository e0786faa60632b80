/*
 * Exports scanned entries either as CSV or as a versioned JSON document. The CSV is written
 * straight to the target path with a byte-order mark, and every field goes through EscapeCsv. The
 * JSON is serialized into a .partial file, flushed to disk and then moved over the target,
 * replacing any earlier export.
 */
using System.Text.Json;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

public static class RecoveryReportExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static async Task ExportCsvAsync(
        string path,
        IEnumerable<DeletedFileEntry> entries,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);

        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true));
        await writer.WriteLineAsync("Nombre,Ruta original,Extensión,Tamaño bytes,Modificado UTC,Prioridad,Puntuación,Estado,Salud,Detalle,Sistema de archivos,Offset RAW");
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Numbers and dates use the invariant culture and the round-trip format, so the file
            // reads the same under any locale; the raw offset is filled in only for deep-scan
            // results.
            var values = new[]
            {
                entry.Name,
                entry.OriginalPath,
                entry.Extension,
                entry.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.ModifiedUtc?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                entry.RecoveryPriority,
                entry.RecoveryPriorityScore.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.RecoveryStatus,
                entry.ClusterHealth.ToString(),
                entry.ClusterHealthDetail,
                entry.FileSystem,
                entry.IsDeepScanResult ? entry.RawOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty
            };
            await writer.WriteLineAsync(string.Join(',', values.Select(EscapeCsv)));
        }
    }

    public static async Task ExportJsonAsync(
        string path,
        IEnumerable<DeletedFileEntry> entries,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);

        // Entries are materialized with ToArray before any file is opened, so a failure while
        // enumerating leaves an existing file at path untouched; RawOffset is null unless the
        // entry came from the deep scan.
        var document = new
        {
            SchemaVersion = 1,
            GeneratedUtc = DateTimeOffset.UtcNow,
            Entries = entries.Select(entry => new
            {
                entry.Name,
                entry.OriginalPath,
                entry.Extension,
                entry.SizeBytes,
                ModifiedUtc = entry.ModifiedUtc?.ToUniversalTime(),
                entry.RecoveryPriority,
                entry.RecoveryPriorityScore,
                entry.RecoveryStatus,
                Health = entry.ClusterHealth.ToString(),
                entry.ClusterHealthDetail,
                entry.FileSystem,
                entry.IsDeepScanResult,
                RawOffset = entry.IsDeepScanResult ? (long?)entry.RawOffset : null,
                entry.CanRecover
            }).ToArray()
        };

        var temporary = path + ".partial";
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                65536,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            // overwrite: true lets a repeated export replace the previous file at the same path in
            // a single rename.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the .partial file left by a failed or cancelled write; delete errors are
            // swallowed so they do not hide the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }

    /// <summary>
    /// Every field is wrapped in double quotes with inner quotes doubled. A field that starts with
    /// +, -, =, @, tab or carriage return gets a leading apostrophe so spreadsheets read it as
    /// text. For example, =SUM(A1) becomes "'=SUM(A1)", a"b becomes "a""b", and null becomes an
    /// empty quoted field.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var content = value ?? string.Empty;
        if (content.Length > 0 && content[0] is '+' or '-' or '=' or '@' or '\t' or '\r')
            content = "'" + content;
        return "\"" + content.Replace("\"", "\"\"") + "\"";
    }
}
