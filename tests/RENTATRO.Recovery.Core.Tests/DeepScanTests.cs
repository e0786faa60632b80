/*
 * Runs the signature deep scanner over the 10 MiB image from TestImages.WriteDeepScan. The tests
 * check where it finds each file, cancellation at a checkpoint and resuming from it, and the pause
 * controller. Each test builds its own image in a TempFolder and scans DeepImageLength bytes.
 */
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.Core.Tests;

public class DeepScanTests
{
    [Fact]
    public async Task DeepScanCarvesPngJpegAndZipAtTheirOffsets()
    {
        using var temp = new TempFolder();
        var image = temp.File("raw.img");
        TestImages.WriteDeepScan(image);

        var found = await SignatureDeepScanner.ScanAsync(image, TestImages.DeepImageLength);

        // Each size must equal the whole sample file, so the carver has to find each file's real
        // end. The fake signatures at offset 0 must give no result.
        Assert.Equal(
            [
                (".png", TestImages.PngOffset, (long)SampleFiles.Png().Length),
                (".jpg", TestImages.JpegOffset, SampleFiles.Jpeg().Length),
                (".zip", TestImages.ZipOffset, SampleFiles.Zip().Length)
            ],
            found.Select(f => (f.Extension, f.RawOffset, f.SizeBytes)));
        Assert.All(found, f => Assert.True(f.IsDeepScanResult && f.CanRecover));
        // The third file found is numbered 000003, so carved names follow the order in which files
        // are found.
        Assert.Equal("RAW_000003.zip", found[2].Name);
    }

    [Fact]
    public async Task CancelledDeepScanKeepsPartialResultsAndResumesFromCheckpoint()
    {
        using var temp = new TempFolder();
        var image = temp.File("raw.img");
        TestImages.WriteDeepScan(image);
        using var cancellation = new CancellationTokenSource();
        DeepScanCheckpoint? checkpoint = null;
        DeepScanProgressInfo? lastProgress = null;

        // The sink cancels as soon as the first checkpoint is saved. The expected NextOffset of 8
        // MiB shows that this checkpoint marks the end of the first block, which holds the PNG and
        // the JPEG but not the ZIP at 9 MiB + 100.
        var partial = await SignatureDeepScanner.ScanAsync(
            image, TestImages.DeepImageLength, new SyncProgress<DeepScanProgressInfo>(p => lastProgress = p), cancellation.Token,
            checkpointSink: saved => { checkpoint = saved; cancellation.Cancel(); });

        Assert.Equal([".png", ".jpg"], partial.Select(f => f.Extension));
        Assert.NotNull(checkpoint);
        Assert.Equal(8L * 1024 * 1024, checkpoint.NextOffset);
        Assert.Equal(2, checkpoint.Results.Count);
        Assert.Equal(8L * 1024 * 1024, lastProgress?.ScannedBytes);

        // Resuming must return the saved results, followed by what is found from 8 MiB onward.
        var resumed = await SignatureDeepScanner.ScanAsync(image, TestImages.DeepImageLength, resumeCheckpoint: checkpoint);

        Assert.Equal([".png", ".jpg", ".zip"], resumed.Select(f => f.Extension));
        Assert.Equal(TestImages.ZipOffset, resumed[2].RawOffset);
    }

    [Fact]
    public async Task PausedDeepScanWaitsUntilResumedAndStopsWithoutErrorWhenCancelled()
    {
        using var temp = new TempFolder();
        var image = temp.File("raw.img");
        TestImages.WriteDeepScan(image);
        var pause = new DeepScanPauseController();
        pause.Pause();

        var scan = SignatureDeepScanner.ScanAsync(image, TestImages.DeepImageLength, pauseController: pause);
        // The 300 ms wait only shows that a paused scan has not finished.
        await Task.Delay(300);
        Assert.False(scan.IsCompleted);
        pause.Resume();
        Assert.Equal(3, (await scan).Count);

        using var cancellation = new CancellationTokenSource();
        pause.Pause();
        var cancelled = SignatureDeepScanner.ScanAsync(image, TestImages.DeepImageLength, null, cancellation.Token, pause);
        await Task.Delay(100);
        // Cancelling while paused must end the wait and return an empty list without throwing. It
        // leaves the controller paused.
        cancellation.Cancel();
        Assert.Empty(await cancelled);
        Assert.True(pause.IsPaused);
    }
}
