/*
 * Covers the CSV and JSON exporters, the forensic report, the SHA-256 manifest, duplicate
 * grouping, retry selection and the byte total. Results builds four results: two validated files
 * whose hashes differ only in letter case, one partial file with 512 unreadable bytes, and one
 * failure. Each count in the summary therefore differs.
 */
using System.Text.Json;
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.Core.Tests;

public class ReportTests
{
    /// <summary>
    /// The leading '=' lets the CSV test check how the exporter writes a name that starts with that
    /// sign.
    /// </summary>
    private static readonly DeletedFileEntry Carved = new()
    {
        Name = "=RAW_000001.png", Extension = ".png", SizeBytes = 100, IsDeepScanResult = true, RawOffset = 4096,
        FileSystem = "RAW", ClusterHealth = ClusterRecoveryHealth.Possible
    };

    private static readonly DeletedFileEntry Folder = new() { Name = "Carpeta", IsDirectory = true, HasResidentData = true };

    [Fact]
    public async Task ExportsScanResultsAsCsvAndJson()
    {
        using var temp = new TempFolder();

        await RecoveryReportExporter.ExportCsvAsync(temp.File("r.csv"), [Carved, Folder]);
        await RecoveryReportExporter.ExportJsonAsync(temp.File("r.json"), [Carved, Folder]);

        var lines = File.ReadAllLines(temp.File("r.csv"));
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Nombre,Ruta original", lines[0]);
        // Every field is quoted. The name is expected with an apostrophe before the '=', followed
        // by an empty original path, the extension, the size, priority Alta, score 75 and the
        // status.
        Assert.StartsWith("\"'=RAW_000001.png\",\"\",\".png\",\"100\",\"\",\"Alta\",\"75\",\"Recuperable\",\"Possible\"", lines[1]);
        Assert.EndsWith("\"RAW\",\"4096\"", lines[1]);
        Assert.Contains("\"No recuperable\",\"0\",\"Sin datos suficientes\"", lines[2]);
        using var json = JsonDocument.Parse(File.ReadAllText(temp.File("r.json")));
        var entries = json.RootElement.GetProperty("Entries");
        Assert.Equal(4096, entries[0].GetProperty("RawOffset").GetInt64());
        Assert.True(entries[0].GetProperty("CanRecover").GetBoolean());
        // An entry without a carved offset writes RawOffset as JSON null, not zero.
        Assert.Equal(JsonValueKind.Null, entries[1].GetProperty("RawOffset").ValueKind);
    }

    [Fact]
    public async Task WritesForensicReportAndSha256ManifestWithDuplicateGroups()
    {
        using var temp = new TempFolder();
        var results = Results(temp.Path);

        var reportPath = await RecoveryForensicReportService.WriteAsync(temp.Path, @"E:\", results);
        var manifestPath = await RecoveryIntegrityManifestService.WriteAsync(temp.Path, results);

        using var report = JsonDocument.Parse(File.ReadAllText(reportPath));
        var summary = report.RootElement.GetProperty("Summary");
        // Total 4, Recovered 3, Validated 2, Partial 1 and Failed 1 follow from Results. A single
        // duplicate group means the 'A' and 'a' hashes are matched regardless of case.
        Assert.Equal(
            [4, 3, 2, 1, 1, 1],
            new[] { "Total", "Recovered", "Validated", "Partial", "Failed", "DuplicateGroups" }.Select(n => summary.GetProperty(n).GetInt32()));
        // Output paths in the report are relative to the destination folder.
        Assert.Equal(Path.Combine("b", "dos.png"), report.RootElement.GetProperty("Files")[1].GetProperty("OutputPath").GetString());
        var manifest = File.ReadAllLines(manifestPath!).Where(l => !l.StartsWith('#'));
        // Each line holds the hash, a space, an asterisk and the relative path, with the hash kept
        // as given. Lines starting with '#' are comments.
        Assert.Equal(
            [$"{new string('A', 64)} *uno.png", $"{new string('a', 64)} *{Path.Combine("b", "dos.png")}", $"{new string('C', 64)} *tres.bin"],
            manifest);
        Assert.Contains($"# DUPLICADO {new string('A', 64)}: 2 archivos", File.ReadAllLines(manifestPath!));
        // With only the failed result there is nothing to list, and WriteAsync returns null
        // instead of a path.
        Assert.Null(await RecoveryIntegrityManifestService.WriteAsync(temp.Path, [results[3]]));
    }

    [Fact]
    public void GroupsExactDuplicatesAndSelectsRetryableFiles()
    {
        var results = Results("/destino");

        var group = Assert.Single(RecoveryDuplicateAnalyzer.FindExactDuplicates(results));
        Assert.Equal(new string('A', 64), group.Sha256);
        // Paths come in sorted order, so b/dos.png comes before uno.png.
        Assert.Equal([Path.Combine("/destino", "b", "dos.png"), Path.Combine("/destino", "uno.png")], group.Paths);

        var unrecoverable = new RecoveryResult(Folder, false, null, "No", null, 0, 0);
        // The partial file and the failed file are selected. The directory entry marked as not
        // recoverable is left out.
        Assert.Equal([results[2].File, results[3].File], RecoveryRetrySelector.SelectRetryable([.. results, unrecoverable]));
    }

    [Fact]
    public void SumsRequiredBytesIgnoringNegativeSizesAndSaturates()
    {
        // Negative sizes are skipped, so 10 + 20 gives 30. In the next line long.MaxValue + 1
        // stays at long.MaxValue and does not wrap.
        Assert.Equal(30, RecoveryBatchMetrics.SumRequiredBytes([new() { SizeBytes = 10 }, new() { SizeBytes = -5 }, new() { SizeBytes = 20 }]));
        Assert.Equal(long.MaxValue, RecoveryBatchMetrics.SumRequiredBytes([new() { SizeBytes = long.MaxValue }, new() { SizeBytes = 1 }]));
    }

    /// <summary>Dos validados con el mismo SHA-256, uno parcial y uno fallido.</summary>
    private static RecoveryResult[] Results(string destination)
    {
        // unreadable sets the validation flag, which is true only when it is 0, and the last
        // count, which is 1 when any bytes were unreadable.
        RecoveryResult Recovered(string name, string sha, long unreadable) => new(
            new DeletedFileEntry { Name = name, SizeBytes = 100, IsDeepScanResult = true },
            true,
            Path.Combine(destination, name),
            "ok",
            new RecoveryValidationResult(true, unreadable == 0, "detalle", sha),
            unreadable,
            unreadable > 0 ? 1 : 0);

        return
        [
            Recovered("uno.png", new string('A', 64), 0),
            Recovered(Path.Combine("b", "dos.png"), new string('a', 64), 0),
            Recovered("tres.bin", new string('C', 64), 512),
            new RecoveryResult(new DeletedFileEntry { Name = "x", HasResidentData = true }, false, null, "Error", null, 0, 0)
        ];
    }
}
