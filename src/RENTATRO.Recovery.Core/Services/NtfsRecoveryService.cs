/*
 * Copies scanned entries (metadata-based or carved) into a destination folder on a different drive
 * and records one result per entry. The destination is checked first: by comparing drive roots,
 * and in public use also by volume identity. Entries are then grouped by source root, and each
 * group lazily opens one raw reader. Each entry is written to a temporary file by one of three
 * paths: a carved byte range, resident bytes, or an extent list. The file is then sized, flushed,
 * validated and renamed to a unique final name. Per-entry failures become failed results, while
 * cancellation deletes the temporary file and aborts the whole batch.
 */
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Recupera en otro disco las entradas escaneadas (NTFS, FAT32, exFAT o talladas) y valida cada archivo escrito.
/// </summary>
public sealed class NtfsRecoveryService
{
    /// <summary>
    /// Maps a normalized source root such as "D:\" to a reader. It is called at most once per
    /// group, and only when an entry in that group needs raw reads.
    /// </summary>
    private readonly Func<string, IRawVolumeReader> _readerFactory;
    /// <summary>
    /// When true, every source root is compared against the destination with VolumeIdentityService
    /// before anything is written.
    /// </summary>
    private readonly bool _enforceDestinationSafety;

    /// <summary>
    /// Lee cada volumen de origen en RAW y rechaza un destino en el mismo volumen o disco físico.
    /// </summary>
    public NtfsRecoveryService()
    {
        _readerFactory = driveRoot => new RawVolumeReader(driveRoot);
        _enforceDestinationSafety = true;
    }

    /// <summary>
    /// Injects the reader factory and turns off the volume identity check. The plain drive-root
    /// comparison in Recover still runs.
    /// </summary>
    internal NtfsRecoveryService(
        Func<string, IRawVolumeReader> readerFactory)
    {
        _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
        _enforceDestinationSafety = false;
    }

    /// <summary>
    /// Recovers the requested files in the background.
    /// </summary>
    public Task<IReadOnlyList<RecoveryResult>> RecoverAsync(
        IReadOnlyList<DeletedFileEntry> files,
        string destinationFolder,
        IProgress<(int Processed, int Total, string Current)>? progress = null,
        CancellationToken cancellationToken = default,
        bool preserveOriginalFolders = true)
    {
        // If the token is already cancelled, Task.Run returns a cancelled task without running
        // Recover. Otherwise cancellation surfaces from the checks inside Recover as
        // OperationCanceledException.
        return Task.Run(
            () => Recover(files, destinationFolder, progress, cancellationToken, preserveOriginalFolders),
            cancellationToken);
    }

    /// <summary>
    /// Recovers the requested items.
    /// </summary>
    private IReadOnlyList<RecoveryResult> Recover(
        IReadOnlyList<DeletedFileEntry> files,
        string destinationFolder,
        IProgress<(int Processed, int Total, string Current)>? progress,
        CancellationToken cancellationToken,
        bool preserveOriginalFolders)
    {
        // An empty list returns before the destination is validated or created, so no folder
        // appears on disk.
        if (files.Count == 0) return [];
        if (string.IsNullOrWhiteSpace(destinationFolder))
            throw new ArgumentException("Selecciona una carpeta de destino.", nameof(destinationFolder));

        // The folder is created before its root is resolved, so that the identity comparison below
        // sees an existing path.
        Directory.CreateDirectory(destinationFolder);
        var destinationRoot = Path.GetPathRoot(Path.GetFullPath(destinationFolder));
        if (string.IsNullOrWhiteSpace(destinationRoot))
            throw new InvalidOperationException("No fue posible identificar la unidad de destino.");

        // Case-insensitive distinct roots: "d:" and "D:\Data\x" both normalize to a form equal to
        // "D:\", giving one entry.
        var sourceRoots = files.Select(f => NormalizeRoot(f.SourceDrive)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A purely textual check that only catches a destination under the same drive root.
        // Differently named paths to the same volume are left to the identity check.
        if (sourceRoots.Any(r => string.Equals(
            r,
            NormalizeRoot(destinationRoot),
            StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Por seguridad, el destino debe estar en una unidad diferente al disco de origen.");
        }

        // If a volume source has exact identity but the destination is a folder
        // rather than the volume root, this focused copy-free test still catches
        // HarddiskVolume/GUID-volume destinations without duplicating source I/O.
        // Test-only constructors bypass it; public use always verifies identity.
        if (_enforceDestinationSafety)
        {
            // Any unverified, same-volume or same-physical-disk comparison throws and aborts the
            // batch before any file is written.
            foreach (var root in sourceRoots)
            {
                var comparison = VolumeIdentityService.Compare(root, destinationFolder);
                if (!comparison.IsVerified) throw new InvalidOperationException(
                    "No fue posible verificar que el destino pertenezca a un disco físico diferente al origen.");
                if (comparison.IsSameVolume) throw new InvalidOperationException(
                    "El destino pertenece al mismo volumen real que el origen.");
                if (comparison.IsSamePhysicalDevice) throw new InvalidOperationException(
                    "El destino pertenece a otra partición del mismo disco físico que el origen.");
            }
        }

        // Results follow grouped order, not input order. GroupBy keeps keys in first-appearance
        // order, so inputs [C:a, D:b, C:c] yield results a, c, b.
        var results = new List<RecoveryResult>(files.Count);
        var processed = 0;
        // The processed counter spans all groups, so progress stays against the full total.
        foreach (var group in files.GroupBy(f => NormalizeRoot(f.SourceDrive), StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Lazily created, so a group holding only resident or unrecoverable entries never
            // opens the volume.
            IRawVolumeReader? reader = null;
            try
            {
                foreach (var file in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reports before work with the count not yet incremented. Unrecoverable
                    // entries leave through continue, so they get only this report.
                    if (progress is not null)
                        progress.Report((processed, files.Count, file.Name));
                    string? tempPath = null;
                    try
                    {
                        // Entries that cannot be recovered get a failed result without touching
                        // the destination. The message distinguishes compressed or encrypted data
                        // from missing data-run information.
                        if (!file.CanRecover)
                        {
                            results.Add(new RecoveryResult(
                                file,
                                false,
                                null,
                                file.IsCompressed || file.IsEncrypted
                                    ? "El atributo está comprimido o cifrado y aún no se reconstruye de forma segura."
                                    : "La entrada no conserva información suficiente para reconstruir $DATA.",
                                null,
                                0,
                                0));
                            processed++;
                            continue;
                        }
                        var safeName = SanitizeFileName(file.Name);
                        var targetFolder = preserveOriginalFolders
                            ? BuildOrganizedDestination(destinationFolder, file)
                            : destinationFolder;
                        Directory.CreateDirectory(targetFolder);
                        // The final name is chosen before writing. If a file takes that name
                        // meanwhile, File.Move below throws and the entry is recorded as failed.
                        var destinationPath = GetUniquePath(targetFolder, safeName);
                        // The temporary file lives in the target folder, so the later move is a
                        // rename on the same volume.
                        tempPath = GetTemporaryPath(targetFolder);
                        RecoveryReadHealth readHealth = RecoveryReadHealth.Empty;
                        // CreateNew throws if the temporary name already exists rather than
                        // overwriting it.
                        using (var output = new FileStream(
                            tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                            bufferSize: 1024 * 1024, FileOptions.SequentialScan))
                        {
                            if (file.IsDeepScanResult)
                            {
                                reader ??= _readerFactory(group.Key);
                                readHealth = WriteRawCarved(reader, output, file, cancellationToken);
                            }
                            else if (file.HasResidentData)
                            {
                                var bytes = file.ResidentData ?? Array.Empty<byte>();
                                // Writes at most SizeBytes of the resident bytes. For example, 10
                                // stored bytes with SizeBytes 4 write 4 bytes, and a negative size
                                // writes none. The int cast is bounded by the array length.
                                var count = (int)Math.Min(bytes.Length, Math.Max(0L, file.SizeBytes));
                                output.Write(bytes, 0, count);
                            }
                            else
                            {
                                reader ??= _readerFactory(group.Key);
                                readHealth = WriteNonResident(reader, output, file, cancellationToken);
                            }
                            // Forces the exact logical length: it trims any overrun from the
                            // reader and extends a short write.
                            output.SetLength(Math.Max(0L, file.SizeBytes));
                            // Flushes through to disk so that validation and the rename see the
                            // complete content.
                            output.Flush(true);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        // Validation runs on the temporary file, and its outcome never blocks the
                        // move. A failed validation only changes the warning text.
                        var validation = RecoveredFileValidationService.Validate(tempPath, file);

                        File.Move(tempPath, destinationPath);
                        // Cleared so that the catch blocks do not try to delete a path that has
                        // already been renamed.
                        tempPath = null;
                        // Unreadable bytes take priority over the validation outcome when choosing
                        // the message.
                        var warning = readHealth.UnreadableBytes > 0
                            ? $"Recuperado parcialmente: {readHealth.UnreadableBytes:N0} byte(s) ilegible(s) en " +
                              $"{readHealth.ReadErrors:N0} error(es) de lectura."
                            : validation.IsValidated
                                ? "Recuperado y validado."
                                : "Recuperado con advertencia de validación.";
                        results.Add(new RecoveryResult(
                            file,
                            true,
                            destinationPath,
                            warning,
                            validation,
                            readHealth.UnreadableBytes,
                            readHealth.ReadErrors));
                    }
                    catch (OperationCanceledException)
                    {
                        // Removes the partial file and rethrows, so results gathered so far are
                        // not returned.
                        DeleteTemporaryFile(tempPath);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including overflow in offset arithmetic, becomes a
                        // failed result, and the loop moves on to the next entry.
                        DeleteTemporaryFile(tempPath);
                        results.Add(new RecoveryResult(file, false, null, ex.Message, null, 0, 0));
                    }
                    processed++;
                    progress?.Report((processed, files.Count, file.Name));
                }
            }
            finally
            {
                // Disposed per group, even on cancellation or exceptions.
                reader?.Dispose();
            }
        }

        return results;
    }

    /// <summary>
    /// Accumulated read damage for one entry: total bytes the reader could not read and the number
    /// of read errors.
    /// </summary>
    private readonly record struct RecoveryReadHealth(long UnreadableBytes, int ReadErrors)
    {
        public static RecoveryReadHealth Empty => new(0, 0);
    }

    /// <summary>
    /// Copies SizeBytes bytes starting at RawOffset in chunks of up to 4 MiB. For example, 10 MiB
    /// reads as 4, 4 and 2 MiB.
    /// </summary>
    private static RecoveryReadHealth WriteRawCarved(
        IRawVolumeReader reader,
        Stream output,
        DeletedFileEntry file,
        CancellationToken token)
    {
        // Rejects a negative offset or an empty or negative size before any read.
        if (file.RawOffset < 0 || file.SizeBytes <= 0)
            throw new InvalidDataException("Resultado RAW inválido.");
        var remaining = file.SizeBytes;
        var offset = file.RawOffset;
        long unreadableBytes = 0;
        int readErrors = 0;
        while (remaining > 0)
        {
            token.ThrowIfCancellationRequested();
            var count = (int)Math.Min(4L * 1024 * 1024, remaining);
            var result = reader.ReadTolerant(offset, count, 256 * 1024, 0);
            output.Write(result.Data, 0, result.Data.Length);
            unreadableBytes += result.UnreadableBytes;
            readErrors += result.ReadErrors;
            // The offset advances by the requested count, not by the returned data length, so
            // later chunks stay aligned with the source.
            offset += count;
            remaining -= count;
        }
        return new RecoveryReadHealth(unreadableBytes, readErrors);
    }

    /// <summary>
    /// Rebuilds non-resident content by walking the validated extents in logical order. Sparse
    /// extents are written as zeros, and mapped extents are copied from the volume.
    /// </summary>
    private static RecoveryReadHealth WriteNonResident(
        IRawVolumeReader reader,
        Stream output,
        DeletedFileEntry file,
        CancellationToken token)
    {
        ValidateExtentLayout(file);
        long unreadableBytes = 0;
        int readErrors = 0;
        if (file.ClusterSize <= 0)
            throw new InvalidDataException("Tamaño de cluster inválido.");

        var remaining = Math.Max(0L, file.SizeBytes);
        // Runs were rejected unless they are ordered, contiguous, and sparse-explicit.
        foreach (var extent in file.DataExtents.OrderBy(e => e.LogicalClusterStart))
        {
            token.ThrowIfCancellationRequested();
            // Once SizeBytes is satisfied, any extra trailing extents are ignored.
            if (remaining <= 0) break;
            var bytes = checked(extent.ClusterCount * file.ClusterSize);
            // Caps the last extent at the bytes still needed. For example, SizeBytes 5000 with one
            // 2-cluster extent of 4096 bytes copies 5000, not 8192.
            var count = Math.Min(remaining, bytes);
            if (extent.PhysicalClusterStart is null)
            {
                WriteZeros(output, count, token);
                remaining -= count;
                continue;
            }
            // Byte position on the volume: for example, DataRegionOffset 1,048,576 plus cluster
            // 100 × 4096 gives 1,458,176. The checked arithmetic throws instead of wrapping.
            var physicalOffset = checked(
                file.DataRegionOffset + extent.PhysicalClusterStart.Value * file.ClusterSize);
            var copied = 0L;
            while (copied < count)
            {
                token.ThrowIfCancellationRequested();
                var chunk = (int)Math.Min(4L * 1024 * 1024, count - copied);
                var result = reader.ReadTolerant(checked(physicalOffset + copied), chunk, 256 * 1024, 0);
                output.Write(result.Data, 0, result.Data.Length);
                unreadableBytes += result.UnreadableBytes;
                readErrors += result.ReadErrors;
                copied += chunk;
            }
            remaining -= count;
        }
        if (remaining > 0) throw new InvalidDataException(
            "La metadata no conserva suficientes extensiones para reconstruir el archivo completo.");
        return new RecoveryReadHealth(unreadableBytes, readErrors);
    }

    /// <summary>
    /// Requires the extents, sorted by logical start, to tile clusters from 0 with no gaps or
    /// overlaps. Each extent must have a positive count and a non-negative physical start, or none
    /// for sparse. Together they must reach the required cluster count.
    /// </summary>
    internal static void ValidateExtentLayout(DeletedFileEntry file)
    {
        if (file.ClusterSize <= 0)
            throw new InvalidDataException("Tamaño de cluster inválido.");
        if (file.SizeBytes < 0)
            throw new InvalidDataException("Tamaño de archivo inválido.");

        // Required clusters are the size rounded up: 10,000 bytes with 4096-byte clusters gives 2
        // + 1 = 3.
        var requiredClusters = file.SizeBytes == 0
            ? 0L
            : checked(file.SizeBytes / file.ClusterSize + (file.SizeBytes % file.ClusterSize == 0 ? 0 : 1));
        long nextCluster = 0;
        foreach (var extent in file.DataExtents.OrderBy(e => e.LogicalClusterStart))
        {
            if (extent.ClusterCount <= 0)
                throw new InvalidDataException("La metadata contiene una extensión vacía o negativa.");
            // A start below the running end means an overlap, and a start above it means a gap.
            // For example, [0,2) followed by [3,4) throws as a gap.
            if (extent.LogicalClusterStart != nextCluster)
            {
                throw new InvalidDataException(
                    extent.LogicalClusterStart < nextCluster
                        ? "La metadata contiene extensiones solapadas."
                        : "La metadata contiene un hueco lógico no representado como extensión sparse.");
            }
            // A null physical start passes this check and marks a sparse extent.
            if (extent.PhysicalClusterStart is < 0)
                throw new InvalidDataException("La metadata contiene un cluster físico negativo.");
            nextCluster = checked(nextCluster + extent.ClusterCount);
        }
        // Coverage beyond the required clusters is allowed. An empty extent list passes only when
        // SizeBytes is 0.
        if (nextCluster < requiredClusters)
        {
            throw new InvalidDataException(
                "La metadata no cubre el tamaño lógico completo del archivo.");
        }
    }

    private static void WriteZeros(Stream output, long count, CancellationToken token)
    {
        // The buffer is at most 1 MiB and at least one byte, so a zero count allocates one byte
        // and writes nothing.
        var buffer = new byte[(int)Math.Min(1024 * 1024, Math.Max(1L, count))];
        var written = 0L;
        while (written < count)
        {
            token.ThrowIfCancellationRequested();
            var chunk = (int)Math.Min(buffer.Length, count - written);
            output.Write(buffer, 0, chunk);
            written += chunk;
        }
    }

    /// <summary>
    /// Builds a diagnosable folder hierarchy while every part is sanitized.
    /// This is deliberately limited to the parent path already stored in
    /// metadata; the recovered file itself never provides an output path.
    /// </summary>
    private static string BuildOrganizedDestination(string destinationFolder, DeletedFileEntry file)
    {
        // The layout is destination, then a fixed recovery folder, then a folder named after the
        // source drive, then either a RAW category or the original parent folders.
        var recoveryRoot = Path.Combine(destinationFolder, "JAT BIOS Recovery");
        var driveFolder = GetDriveFolderName(file.SourceDrive);
        var driveRoot = Path.Combine(recoveryRoot, driveFolder);
        // Carved candidates do not have the original NTFS path; group by
        // extension to avoid inventing or trusting a parent folder.
        if (file.IsDeepScanResult)
        {
            return Path.Combine(
                driveRoot,
                "RAW",
                GetRawCategoryFolder(file.Extension));
        }
        if (string.IsNullOrWhiteSpace(file.OriginalPath)) return Path.Combine(driveRoot, "Sin ruta original");
        string? directory;
        // Any exception from GetDirectoryName is treated as having no parent folder.
        try { directory = Path.GetDirectoryName(file.OriginalPath); }
        catch { directory = null; }
        // Null or empty covers names without a directory part. A file at the root, such as
        // "C:\a.txt", later yields no segments and also lands in the drive folder.
        if (string.IsNullOrWhiteSpace(directory)) return driveRoot;

        var rootPrefix = Path.GetPathRoot(file.OriginalPath);
        // Strips the root so that "C:\Docs\Old" becomes "Docs\Old", which is then placed under the
        // drive folder.
        var relative = !string.IsNullOrWhiteSpace(rootPrefix) &&
            directory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                ? directory[rootPrefix.Length..]
                : directory;
        // Dropping "." and ".." and sanitizing each part keeps the result inside the drive folder.
        // The result is capped at 128 levels.
        var segments = relative.Split(
                ['\\', '/'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part is not "." and not "..")
            .Select(SanitizeDirectoryName)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Take(128)
            .ToArray();
        return segments.Length == 0
            ? driveRoot
            : Path.Combine([driveRoot, .. segments]);
    }

    private static string GetDriveFolderName(string sourceDrive)
    {
        // "C:\" becomes "C". An empty result falls back to "Unidad".
        var normalized = NormalizeRoot(sourceDrive).TrimEnd('\\').TrimEnd(':').Trim();
        return string.IsNullOrWhiteSpace(normalized)
            ? "Unidad"
            : SanitizeDirectoryName(normalized);
    }

    private static string GetRawCategoryFolder(string extension)
    {
        // Matches on the lowercased extension including its leading dot. Any other extension goes
        // to "Otros".
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" => "Imagenes",
            ".pdf" => "Documentos",
            ".mp3" => "Audio",
            ".zip" => "Comprimidos",
            _ => "Otros",
        };
    }

    /// <summary>
    /// Replaces invalid characters with '_' and trims spaces and trailing dots, so "a:b." becomes
    /// "a_b". It falls back to "Carpeta", prefixes reserved names with '_', and caps the length at
    /// 240.
    /// </summary>
    internal static string SanitizeDirectoryName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim()
            .TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(sanitized)) return "Carpeta";
        if (IsReservedWindowsName(sanitized)) sanitized = "_" + sanitized;
        return TruncateSegment(sanitized, 240);
    }

    /// <summary>
    /// Reduces a path to its root plus one trailing backslash, so "D:" and "D:\x" both give "D:\".
    /// A relative path with an empty root gives a lone backslash.
    /// </summary>
    private static string NormalizeRoot(string path) =>
        (Path.GetPathRoot(path) ?? path).TrimEnd('\\') + '\\';

    /// <summary>
    /// Same cleanup as directory names, but falls back to "archivo_recuperado.bin" and keeps the
    /// extension when truncating.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(
                name.Select(c => invalid.Contains(c) ? '_' : c).ToArray())
            .Trim()
            .TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(sanitized)) return "archivo_recuperado.bin";
        if (IsReservedWindowsName(sanitized)) sanitized = "_" + sanitized;
        return TruncateFileName(sanitized, 240);
    }

    private static bool IsReservedWindowsName(string segment)
    {
        // Checks the name without its extension, so "con.txt" and "COM1.log" count as reserved.
        // "COM0" does not, because only digits 1–9 match.
        var name = Path.GetFileNameWithoutExtension(segment).TrimEnd(' ', '.');
        return name.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
               (name.Length == 4 &&
                name[3] is >= '1' and <= '9' &&
                (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)));
    }

    private static string TruncateSegment(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength].TrimEnd(' ', '.');

    /// <summary>
    /// Keeps the extension and shortens the stem. For example, a 250-character stem plus ".jpg"
    /// becomes 236 + 4 = 240 characters, and trimming may shorten it further.
    /// </summary>
    private static string TruncateFileName(string value, int maxLength)
    {
        if (value.Length <= maxLength) return value;
        var extension = Path.GetExtension(value);
        // Cuts plainly when the extension leaves no room for a stem.
        if (extension.Length >= maxLength - 1) return value[..maxLength].TrimEnd(' ', '.');
        var stem = Path.GetFileNameWithoutExtension(value);
        var stemLength = maxLength - extension.Length;
        return stem[..Math.Min(stem.Length, stemLength)].TrimEnd(' ', '.') + extension;
    }

    /// <summary>
    /// Appends " (n)" before the extension, so "foto.jpg" becomes "foto (1).jpg" and so on, and
    /// gives up after 99,999 attempts.
    /// </summary>
    private static string GetUniquePath(string folder, string fileName)
    {
        var destination = Path.Combine(folder, fileName);
        if (!File.Exists(destination)) return destination;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 1; index < 100000; index++)
        {
            destination = Path.Combine(folder, $"{stem} ({index}){extension}");
            if (!File.Exists(destination)) return destination;
        }
        throw new IOException("No fue posible generar un nombre de destino único.");
    }

    private static string GetTemporaryPath(string folder)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            // Each attempt uses a fresh GUID name ending in ".partial", so it cannot collide with
            // a recovered file name.
            var candidate = Path.Combine(folder, $".rentatro-{Guid.NewGuid():N}.partial");
            if (!File.Exists(candidate)) return candidate;
        }
        throw new IOException("No fue posible generar un archivo temporal de recuperación.");
    }

    /// <summary>
    /// Swallows deletion errors so that cleanup never replaces the exception or cancellation being
    /// handled.
    /// </summary>
    private static void DeleteTemporaryFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // The partial file is cleaned best-effort and never becomes output.
        }
    }
}
