/*
 * Checks, before a scan starts, that a drive can be opened for raw reading; for the normal scan it
 * also checks that the boot sector matches the file system Windows reports. ValidateAsync runs the
 * blocking checks on the thread pool. Validate turns every expected problem into a failed result
 * with a user-facing message, and only cancellation escapes as an exception. The deep scan needs
 * just one readable sample, while the normal scan needs a complete first sector with a known
 * signature.
 */
using System.Text;
using System.ComponentModel;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

public static class ScanPreflightService
{
    /// <summary>
    /// If the token is already cancelled, Task.Run cancels the task without running the checks.
    /// </summary>
    public static Task<ScanPreflightResult> ValidateAsync(
        string driveRoot,
        string reportedFileSystem,
        bool deepScan,
        CancellationToken cancellationToken = default)
        => Task.Run(
            () => Validate(driveRoot, reportedFileSystem, deepScan, cancellationToken),
            cancellationToken);

    private static ScanPreflightResult Validate(
        string driveRoot,
        string reportedFileSystem,
        bool deepScan,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(driveRoot))
            return ScanPreflightResult.Fail("No se recibió una unidad válida para comprobar.");

        try
        {
            // DriveInfo confirms the drive is present and ready before the raw handle is opened;
            // if the handle cannot be opened, the error is handled by the outer catch blocks.
            var drive = new DriveInfo(driveRoot);
            if (!drive.IsReady)
                return ScanPreflightResult.Fail("La unidad seleccionada no está lista. Verifica que siga conectada y accesible.");

            using var reader = new RawVolumeReader(driveRoot);
            cancellationToken.ThrowIfCancellationRequested();

            if (deepScan)
            {
                // The probe points are the start, 1 MiB and 16 MiB. Only points with a whole
                // 512-byte sector inside TotalSize are tried, so on a 10 MiB volume the 16 MiB
                // probe is skipped.
                var candidateOffsets = new long[]
                {
                    0,
                    1024L * 1024L,
                    16L * 1024L * 1024L
                };
                var readableSampleFound = false;
                foreach (var offset in candidateOffsets
                    .Where(offset => offset + 512 <= drive.TotalSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // A short read counts as no answer, and the loop moves on to the next
                        // offset.
                        if (reader.Read(offset, 512).Length == 512)
                        {
                            // El deep scan debe poder omitir sectores aislados dañados.
                            // Basta con que el volumen conceda acceso RAW y responda en
                            // alguna zona; la lectura independiente evita que un sector
                            // defectuoso oculte el resto del volumen.
                            readableSampleFound = true;
                            break;
                        }
                    }
                    catch (Win32Exception)
                    {
                        // Se conserva abierto: la siguiente zona puede ser legible.
                    }
                    catch (IOException)
                    {
                        // Se conserva abierto: la siguiente zona puede ser legible.
                    }
                }

                return readableSampleFound
                    ? ScanPreflightResult.Ok("Acceso RAW de solo lectura verificado. El escaneo profundo tolerará sectores aislados que no respondan.")
                    : ScanPreflightResult.Fail("La unidad pudo abrirse, pero no respondió en ninguna de las zonas de prueba. No es seguro iniciar el escaneo profundo.");
            }

            // The normal scan reads sector 0 once; a failure here goes to the outer catch blocks
            // rather than trying another zone.
            var boot = reader.Read(0, 512);
            if (boot.Length < 512)
                return ScanPreflightResult.Fail("La unidad pudo abrirse, pero no fue posible leer un sector inicial completo.");

            // A null or blank name falls through to the unsupported branch; matching ignores case
            // and surrounding spaces, so " ntfs " is accepted.
            var normalized = (reportedFileSystem ?? string.Empty).Trim();
            if (normalized.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            {
                // NTFS and exFAT keep their eight-character, space-padded name at offset 3 of the
                // boot sector, and FAT32 keeps its type label at 0x52.
                if (!MatchesAscii(boot, 3, "NTFS    "))
                    return ScanPreflightResult.Fail("Windows reporta NTFS, pero el sector de arranque no contiene una firma NTFS coherente. Se canceló el escaneo normal por seguridad.");
            }
            else if (normalized.Equals("FAT32", StringComparison.OrdinalIgnoreCase))
            {
                if (!MatchesAscii(boot, 0x52, "FAT32   "))
                    return ScanPreflightResult.Fail("Windows reporta FAT32, pero el sector de arranque no contiene una firma FAT32 coherente. Puedes intentar Escaneo profundo.");
            }
            else if (normalized.Equals("exFAT", StringComparison.OrdinalIgnoreCase))
            {
                if (!MatchesAscii(boot, 3, "EXFAT   "))
                    return ScanPreflightResult.Fail("Windows reporta exFAT, pero el sector de arranque no contiene una firma exFAT coherente. Puedes intentar Escaneo profundo.");
            }
            else
            {
                return ScanPreflightResult.Fail("El escaneo normal solo admite NTFS, FAT32 y exFAT. Usa Escaneo profundo para otros sistemas de archivos.");
            }

            return ScanPreflightResult.Ok($"Acceso RAW y estructura {normalized} verificados en modo de solo lectura.");
        }
        catch (UnauthorizedAccessException ex)
        {
            return ScanPreflightResult.Fail("Acceso denegado al volumen. Ejecuta WELNETIX BIOS Recovery como administrador. " + ex.Message);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
        {
            // Native error 5 is the Windows access-denied code; other Win32 errors fall through to
            // the general catch below.
            return ScanPreflightResult.Fail("Windows denegó el acceso RAW al volumen. Ejecuta WELNETIX BIOS Recovery como administrador.");
        }
        catch (IOException ex)
        {
            return ScanPreflightResult.Fail("La unidad no respondió correctamente durante la comprobación previa: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter keeps OperationCanceledException out, so cancellation reaches the caller
            // instead of turning into a failed result.
            return ScanPreflightResult.Fail("No fue posible validar la unidad antes del escaneo: " + ex.Message);
        }
    }

    private static bool MatchesAscii(byte[] buffer, int offset, string expected)
    {
        // Returns false instead of throwing when the expected text would run past the buffer; the
        // ordinal comparison means case and padding must match exactly.
        if (offset < 0 || offset + expected.Length > buffer.Length)
            return false;
        return string.Equals(
            Encoding.ASCII.GetString(buffer, offset, expected.Length),
            expected,
            StringComparison.Ordinal);
    }
}
