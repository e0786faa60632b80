/*
 * Checks that preflight rejects a blank drive and a path that does not exist, with exact Spanish
 * messages. It also checks that RawVolumeReader cuts reads short at the end of a 1500-byte image
 * file.
 */
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.Core.Tests;

public class PreflightAndReaderTests
{
    [Fact]
    public async Task PreflightFailsForMissingOrNotReadyDrive()
    {
        var empty = await ScanPreflightService.ValidateAsync(" ", "NTFS", deepScan: false);
        var notReady = await ScanPreflightService.ValidateAsync(Path.Combine(Path.GetTempPath(), "sin-unidad-" + Guid.NewGuid()), "NTFS", deepScan: true);

        Assert.False(empty.Succeeded);
        Assert.Equal("No se recibió una unidad válida para comprobar.", empty.Message);
        Assert.False(notReady.Succeeded);
        Assert.Equal("La unidad seleccionada no está lista. Verifica que siga conectada y accesible.", notReady.Message);
    }

    [Fact]
    public void RawReaderReturnsExactlyTheBytesAskedForAndStopsAtTheEnd()
    {
        using var temp = new TempFolder();
        var image = temp.File("disk.img");
        // Byte i holds i × 7 cut to one byte, so a read from a wrong offset gives different bytes.
        var content = Enumerable.Range(0, 1500).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(image, content);
        using var reader = new RawVolumeReader(image);

        Assert.Equal(512, reader.LogicalSectorSize);
        Assert.Equal(content[500..530], reader.Read(500, 30));
        // 1400 + 400 runs past the 1500-byte end, so only the last 100 bytes come back. A read
        // that starts at 2048 gets nothing.
        Assert.Equal(content[1400..], reader.Read(1400, 400));
        Assert.Empty(reader.Read(2048, 512));
        // Asking for 1000 bytes at offset 1000, in 256-byte chunks, yields the 500 bytes that
        // remain and no unreadable bytes.
        var tolerant = reader.ReadTolerant(1000, 1000, 256);
        Assert.Equal(content[1000..], tolerant.Data);
        Assert.Equal(0, tolerant.UnreadableBytes);
    }
}
