/*
 * Runs NtfsRecoveryService end to end on the FAT32 and deep-scan images, and checks when it
 * refuses. A factory that opens a RawVolumeReader on the image file lets both the scanners and the
 * service read the image instead of a drive. The drive letter given to the scanner only shapes the
 * paths it reports. The public constructor is used only where a refusal is expected before any
 * read.
 */
using System.Security.Cryptography;
using RENTATRO.Recovery.Core.Fat32;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.Core.Tests;

/// <summary>
/// En Linux toda ruta absoluta tiene la raíz "/", así que se escanea bajo "E:\" o "F:\" y el
/// servicio interno abre la imagen para esa unidad.
/// </summary>
public class RecoveryTests
{
    [Fact]
    public async Task RecoversFat32FilesUnderDestinationWithValidationAndSha256()
    {
        using var temp = new TempFolder();
        var image = temp.File("fat32.img");
        TestImages.WriteFat32(image);
        // Scanning as E:\ gives original paths rooted at that drive. The service rebuilds them
        // under the destination.
        var found = await Fat32DeletedScanner.ScanDeletedAsync(@"E:\", null, default, _ => new RawVolumeReader(image));
        var destination = temp.File("salida");

        var results = await new NtfsRecoveryService(_ => new RawVolumeReader(image)).RecoverAsync(found, destination);

        Assert.All(results, r => Assert.True(r.Success, r.Message));
        var report = results[0];
        Assert.StartsWith(destination, report.OutputPath);
        // With original folders kept, the DOCS folder of the FAT32 image is recreated below the
        // destination.
        Assert.EndsWith(Path.Combine("DOCS", "Informe final.txt"), report.OutputPath);
        Assert.Equal(TestImages.FatReport, File.ReadAllBytes(report.OutputPath!));
        // The expected result has IsValidated true, a null second field and the uppercase hex
        // SHA-256 of the known content. The detail text is copied from the actual result, so it is
        // not checked.
        Assert.Equal(new RecoveryValidationResult(true, null, report.Validation!.Detail, Convert.ToHexString(SHA256.HashData(TestImages.FatReport))), report.Validation);
        // The second entry is OLD.BIN, whose short entry records 1000 bytes.
        Assert.Equal(1000, new FileInfo(results[1].OutputPath!).Length);
        // Listing every file under the destination shows that the service writes nothing besides
        // the two recovered files.
        Assert.Equal(new[] { report.OutputPath, results[1].OutputPath }.Order(), Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Order());
    }

    [Fact]
    public async Task RecoversDeepScanCandidatesValidated()
    {
        using var temp = new TempFolder();
        var image = temp.File("raw.img");
        TestImages.WriteDeepScan(image);
        var found = await SignatureDeepScanner.ScanAsync(@"F:\", TestImages.DeepImageLength, null, default, _ => new RawVolumeReader(image));

        var results = await new NtfsRecoveryService(_ => new RawVolumeReader(image)).RecoverAsync(found, temp.File("salida"));

        Assert.Equal(3, results.Count);
        Assert.All(results, r => Assert.True(r.Validation?.IsValidated, r.Message));
        Assert.Equal("Recuperado y validado.", results[0].Message);
        Assert.Equal(SampleFiles.Zip(), File.ReadAllBytes(results[2].OutputPath!));
        // A carved ZIP is expected under a RAW\Comprimidos subfolder.
        Assert.Contains(Path.Combine("RAW", "Comprimidos"), results[2].OutputPath);
    }

    [Fact]
    public async Task RefusesEntriesThatCannotBeRecoveredAndUnsafeDestinations()
    {
        using var temp = new TempFolder();
        // The factory throws if it is called, so both entries must be refused without opening the
        // volume.
        var service = new NtfsRecoveryService(_ => throw new InvalidOperationException("No debe leerse el volumen."));
        DeletedFileEntry[] unrecoverable =
        [
            new() { Name = "cifrado.txt", SourceDrive = @"E:\", SizeBytes = 10, IsEncrypted = true, HasResidentData = true },
            new() { Name = "vacio.txt", SourceDrive = @"E:\", SizeBytes = 10 }
        ];

        var results = await service.RecoverAsync(unrecoverable, temp.File("salida"));

        Assert.Equal(
            ["El atributo está comprimido o cifrado y aún no se reconstruye de forma segura.",
             "La entrada no conserva información suficiente para reconstruir $DATA."],
            results.Select(r => r.Message));
        Assert.All(results, r => Assert.False(r.Success));

        // The source drive is the temp folder, and the destination lies inside it, so the service
        // must refuse.
        var sameDrive = new DeletedFileEntry { Name = "a.txt", SourceDrive = temp.Path, HasResidentData = true, ResidentData = [1] };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new NtfsRecoveryService().RecoverAsync([sameDrive], temp.File("salida")));
        Assert.Equal("Por seguridad, el destino debe estar en una unidad diferente al disco de origen.", error.Message);

        // Fuera de Windows la identidad del volumen no puede verificarse: el servicio público se niega.
        var otherDrive = new DeletedFileEntry { Name = "a.txt", SourceDrive = @"E:\", HasResidentData = true, ResidentData = [1] };
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => new NtfsRecoveryService().RecoverAsync([otherDrive], temp.File("salida")));
        Assert.Equal("No fue posible verificar que el destino pertenezca a un disco físico diferente al origen.", error.Message);
    }

    [Fact]
    public async Task ExistingNameGetsNumberedSuffix()
    {
        using var temp = new TempFolder();
        var entry = new DeletedFileEntry { Name = "nota.txt", SourceDrive = @"E:\", SizeBytes = 4, HasResidentData = true, ResidentData = "hola"u8.ToArray() };
        var service = new NtfsRecoveryService(_ => throw new InvalidOperationException());
        var destination = temp.File("salida");

        // Flat output puts both copies straight into the destination. On the second call nota.txt
        // already exists, so " (1)" goes in before the extension.
        await service.RecoverAsync([entry], destination, preserveOriginalFolders: false);
        var second = await service.RecoverAsync([entry], destination, preserveOriginalFolders: false);

        Assert.Equal(Path.Combine(destination, "nota (1).txt"), second[0].OutputPath);
        Assert.Equal("hola", File.ReadAllText(second[0].OutputPath!));
    }
}
