/*
 * Runs the FAT32, exFAT and NTFS deleted-file scanners straight on the TestImages files and checks
 * names, sizes, data extents and health. Because a path is scanned instead of a drive letter, each
 * original path starts with that path plus a backslash.
 */
using RENTATRO.Recovery.Core.ExFat;
using RENTATRO.Recovery.Core.Fat32;
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Ntfs;

namespace RENTATRO.Recovery.Core.Tests;

public class ScannerTests
{
    [Fact]
    public async Task Fat32ScanFindsDeletedFilesWithLongNameChainAndHealth()
    {
        using var temp = new TempFolder();
        var image = temp.File("fat32.img");
        TestImages.WriteFat32(image);

        var found = await Fat32DeletedScanner.ScanDeletedAsync(image);

        Assert.Equal(2, found.Count);
        var report = found[0];
        Assert.Equal("Informe final.txt", report.Name);
        Assert.Equal(Path.Combine(image + "\\", "DOCS", "Informe final.txt"), report.OriginalPath);
        Assert.Equal(1200, report.SizeBytes);
        // The third value is the cluster number minus 2. Clusters 10 and 11 give 8, and cluster 20
        // gives 18, following the fragmented chain.
        Assert.Equal([new RecoveryExtent(0, 2, 8), new RecoveryExtent(2, 1, 18)], report.DataExtents);
        Assert.Equal(ClusterRecoveryHealth.HighRisk, report.ClusterHealth); // la cadena intacta sigue asignada en la FAT
        Assert.Equal("FAT32", report.FileSystem);

        var reused = found[1];
        // The deleted marker leaves an underscore as the first character. The orphan Notas.txt
        // long name is not given to this entry.
        Assert.Equal("_LD.BIN", reused.Name);
        // 1000 bytes take two 512-byte clusters starting at cluster 30. Cluster 31 is already
        // allocated, and the test expects high risk and low priority.
        Assert.Equal([new RecoveryExtent(0, 2, 28)], reused.DataExtents);
        Assert.Equal(ClusterRecoveryHealth.HighRisk, reused.ClusterHealth);
        Assert.Equal("Baja", reused.RecoveryPriority);
    }

    [Fact]
    public async Task ExFatScanKeepsDeletedSetWithValidChecksumOnly()
    {
        using var temp = new TempFolder();
        var image = temp.File("exfat.img");
        TestImages.WriteExFat(image);

        var found = await ExFatDeletedScanner.ScanDeletedAsync(image);

        // Only datos.txt is reported; the set for roto.txt carries a wrong checksum.
        var entry = Assert.Single(found);
        Assert.Equal("datos.txt", entry.Name);
        Assert.Equal(700, entry.SizeBytes);
        Assert.Equal([new RecoveryExtent(0, 2, 8)], entry.DataExtents);
        Assert.Equal(32 * TestImages.Sector, entry.DataRegionOffset);
        Assert.Equal("exFAT", entry.FileSystem);
    }

    [Theory]
    [InlineData(512)]
    [InlineData(4096)]
    public async Task NtfsScanFindsUnusedRecordsWithPathsResidentDataAndRuns(int bytesPerSector)
    {
        using var temp = new TempFolder();
        var image = temp.File("ntfs.img");
        TestImages.WriteNtfs(image, bytesPerSector);
        var progress = new List<ScanProgressInfo>();

        // SyncProgress reports on the calling thread, so the list is complete when the await
        // returns.
        var found = await NtfsMftScanner.ScanDeletedAsync(image, new SyncProgress<ScanProgressInfo>(progress.Add));

        Assert.Equal(2, found.Count);
        var note = found.Single(f => f.Name == "nota.txt");
        Assert.Equal(image + "\\Fotos\\nota.txt", note.OriginalPath);
        Assert.True(note.HasResidentData);
        Assert.Equal("hola ntfs"u8.ToArray(), note.ResidentData);
        Assert.Equal(9, note.SizeBytes);
        var large = found.Single(f => f.Name == "grande.bin");
        Assert.Equal(image + "\\Fotos\\grande.bin", large.OriginalPath);
        Assert.Equal(1300, large.SizeBytes);
        // Three clusters from LCN 200, as in the run list.
        Assert.Equal([new RecoveryExtent(0, 3, 200)], large.DataExtents);
        Assert.Equal("Media", large.RecoveryPriority);
        // 40 matches the number of MFT records and 2 the deleted files found.
        Assert.Equal(new ScanProgressInfo(40, 40, 2), progress[^1]);
    }
}
