using System.IO;
using System.Text;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Fat32;

/// <summary>
/// Escáner de archivos eliminados para volúmenes FAT32.
/// </summary>
public static class Fat32DeletedScanner
{
    private const uint EndOfChain = 0x0FFFFFF8;
    private const uint BadCluster = 0x0FFFFFF7;

    /// <summary>
    /// Escanea un volumen FAT32 en busca de entradas de archivo eliminadas.
    /// </summary>
    /// <param name="driveRoot">Letra de unidad o ruta raíz del volumen.</param>
    /// <param name="progress">Progreso opcional por directorios leídos y entradas inspeccionadas.</param>
    /// <param name="cancellationToken">Cancelación del escaneo.</param>
    /// <returns>Lista de entradas de archivo eliminadas.</returns>
    public static Task<List<DeletedFileEntry>> ScanDeletedAsync(
        string driveRoot,
        IProgress<ScanProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return ScanDeletedAsync(
            driveRoot,
            progress,
            cancellationToken,
            root => new RawVolumeReader(root));
    }

    internal static Task<List<DeletedFileEntry>> ScanDeletedAsync(
        string driveRoot,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken,
        Func<string, IRawVolumeReader> readerFactory)
    {
        return Task.Run(() => ScanDeleted(driveRoot, progress, cancellationToken, readerFactory), cancellationToken);
    }

    private static List<DeletedFileEntry> ScanDeleted(
        string driveRoot,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken token,
        Func<string, IRawVolumeReader> readerFactory)
    {
        using var reader = readerFactory(driveRoot);
        var boot = reader.Read(0, 512);
        // 0x55 0xAA is the boot signature. 90 bytes covers every parameter read here.
        if (boot.Length < 90 || boot[510] != 0x55 || boot[511] != 0xAA)
        {
            throw new InvalidDataException("Sector de arranque FAT32 inválido.");
        }

        var bytesPerSector = BitConverter.ToUInt16(boot, 11);
        var sectorsPerCluster = boot[13];
        var reservedSectors = BitConverter.ToUInt16(boot, 14);
        var fatCount = boot[16];
        var fatSize32 = BitConverter.ToUInt32(boot, 36);
        var rootCluster = BitConverter.ToUInt32(boot, 44);
        var totalSectors32 = BitConverter.ToUInt32(boot, 32);
        // Falls back to the 16-bit sector count at offset 19.
        if (totalSectors32 == 0)
        {
            totalSectors32 = BitConverter.ToUInt16(boot, 19);
        }

        if (bytesPerSector < 512 || sectorsPerCluster == 0 || fatCount == 0 || fatSize32 == 0 || rootCluster < 2)
        {
            throw new InvalidDataException("Los parámetros FAT32 del volumen no son válidos.");
        }

        // Example: 512 bytes * 8 sectors = 4096 bytes.
        var clusterSize = checked(bytesPerSector * sectorsPerCluster);
        var fatOffset = checked((long)reservedSectors * bytesPerSector);
        // The data region follows the reserved sectors and every FAT copy. Example: 32 reserved
        // sectors and 2 FATs of 1000 sectors start it at sector 2032.
        var dataRegionOffset = checked((reservedSectors + fatCount * (long)fatSize32) * bytesPerSector);
        // Clamped at zero. totalClusters bounds every cluster check below.
        var dataSectors = Math.Max(0L, totalSectors32 - (reservedSectors + fatCount * (long)fatSize32));
        var totalClusters = dataSectors / sectorsPerCluster;

        var entries = new List<DeletedFileEntry>();

        // seenClusters previene loops infinitos en cadenas circulares del FAT32
        var seenClusters = new HashSet<uint>();

        var pendingDirectories = new Queue<(uint Cluster, string RelativePath)>();
        pendingDirectories.Enqueue((rootCluster, driveRoot.TrimEnd('\\') + "\\"));

        long directoriesRead = 0;

        while (pendingDirectories.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var (folderCluster, folderPath) = pendingDirectories.Dequeue();
            // Keyed by first cluster across all directories, so one reached twice is read once.
            if (!seenClusters.Add(folderCluster))
            {
                continue;
            }

            // Acumulador de entradas LFN eliminadas que preceden a la entrada SFN
            var pendingLfn = new List<byte[]>();

            // pendingLfn lives across the clusters of one directory, so a name whose entries span
            // a cluster boundary stays joined.
            foreach (var cluster in ReadClusterChain(reader, folderCluster, fatOffset, totalClusters, token))
            {
                token.ThrowIfCancellationRequested();
                var clusterOffset = ClusterOffset(cluster, dataRegionOffset, clusterSize);
                var chunk = reader.Read(clusterOffset, clusterSize);
                if (chunk.Length < 32)
                {
                    continue;
                }

                for (var offset = 0; offset + 32 <= chunk.Length; offset += 32)
                {
                    token.ThrowIfCancellationRequested();
                    var marker = chunk[offset];
                    // A marker of 0x00 ends the directory.
                    if (marker == 0x00)
                    {
                        pendingLfn.Clear();
                        break;
                    }

                    var attributes = chunk[offset + 11];

                    // Entrada LFN (nombre largo)
                    if (attributes == 0x0F)
                    {
                        // Only deleted, plausible long-name entries accumulate. Any live one
                        // resets the run because it belongs to a live short entry.
                        if (marker == 0xE5 && IsPlausibleDeletedLfn(chunk.AsSpan(offset, 32)))
                        {
                            pendingLfn.Add(chunk.AsSpan(offset, 32).ToArray());
                        }
                        else
                        {
                            pendingLfn.Clear();
                        }

                        continue;
                    }

                    // Entrada de volumen label
                    if ((attributes & 0x08) != 0)
                    {
                        // A label entry breaks any long-name run in progress.
                        pendingLfn.Clear();
                        continue;
                    }

                    // Entrada SFN (nombre corto)
                    var deleted = marker == 0xE5;
                    var isDirectory = (attributes & 0x10) != 0;
                    var startHigh = BitConverter.ToUInt16(chunk, offset + 20);
                    var startLow = BitConverter.ToUInt16(chunk, offset + 26);
                    // The start cluster is split between a high word at offset 20 and a low word
                    // at offset 26.
                    var startCluster = ((uint)startHigh << 16) | startLow;
                    var size = BitConverter.ToUInt32(chunk, offset + 28);

                    // A deleted entry's first byte is lost, so the short name starts with '_'.
                    var shortName = DecodeShortName(chunk.AsSpan(offset, 11), deleted);

                    // Intentar recuperar nombre largo LFN de entradas huérfanas
                    var recoveredLongName = deleted ? TryRecoverDeletedLongName(pendingLfn, chunk.AsSpan(offset, 11)) : null;
                    // Cleared after every short entry, so orphaned long-name entries never attach
                    // to a later one.
                    pendingLfn.Clear();

                    var effectiveName = !string.IsNullOrWhiteSpace(recoveredLongName) ? recoveredLongName : shortName;

                    if (string.IsNullOrWhiteSpace(effectiveName))
                    {
                        continue;
                    }

                    // Archivo eliminado
                    if (deleted && !isDirectory)
                    {
                        if (startCluster >= 2 && size > 0)
                        {
                            // Example: 5000 bytes with 4096-byte clusters needs 2 clusters.
                            var clustersNeeded = (long)Math.Ceiling(size / (double)clusterSize);
                            // The whole range must fit inside the data clusters.
                            if (clustersNeeded > 0 && (startCluster - 2) + clustersNeeded <= totalClusters)
                            {
                                // Intentar seguir la cadena FAT original para manejar fragmentación.
                                var preservedChain = TryReadPreservedFileChain(
                                    reader,
                                    startCluster,
                                    fatOffset,
                                    totalClusters,
                                    clustersNeeded,
                                    token);

                                // Si la cadena es válida, usarla. Si no, fallback a contigua.
                                var chainIsValid = preservedChain.Count == clustersNeeded;
                                // Al borrar, FAT32 pone a cero la cadena: si aún enlaza los clusters, están asignados.
                                var allocated = chainIsValid ||
                                                    AnyEstimatedClusterAllocated(
                                                        reader,
                                                        startCluster,
                                                        clustersNeeded,
                                                        fatOffset,
                                                        token);
                                // With no valid chain, the file is assumed to be contiguous from
                                // its start cluster.
                                var extents = chainIsValid
                                    ? BuildExtents(preservedChain)
                                    : new List<RecoveryExtent>
                                    {
                                        new RecoveryExtent(
                                            LogicalClusterStart: 0,
                                            ClusterCount: clustersNeeded,
                                            PhysicalClusterStart: startCluster - 2)
                                    };

                                var health = allocated
                                    ? ClusterRecoveryHealth.HighRisk
                                    : ClusterRecoveryHealth.Possible;

                                entries.Add(new DeletedFileEntry
                                {
                                    RecordNumber = entries.Count + 1,
                                    ParentRecordNumber = 0,
                                    Name = effectiveName,
                                    OriginalPath = Path.Combine(folderPath, effectiveName),
                                    SourceDrive = driveRoot,
                                    Extension = Path.GetExtension(effectiveName).ToLowerInvariant(),
                                    SizeBytes = size,
                                    ModifiedUtc = DecodeFatDateTime(chunk, offset + 24, offset + 22),
                                    IsDirectory = false,
                                    HasResidentData = false,
                                    ClusterSize = clusterSize,
                                    DataRegionOffset = dataRegionOffset,
                                    DataExtents = extents,
                                    ClusterHealth = health,
                                    ClusterHealthDetail = BuildFat32HealthDetail(
                                        chainIsValid,
                                        recoveredLongName != null,
                                        allocated),
                                    FileSystem = "FAT32"
                                });
                            }
                        }

                        // Deleted directories are never descended.
                        continue;
                    }

                    // Subdirectorio visible a explorar
                    if (!deleted && isDirectory && startCluster >= 2 && effectiveName != "." && effectiveName != "..")
                    {
                        pendingDirectories.Enqueue((startCluster, Path.Combine(folderPath, effectiveName)));
                    }
                }
            }

            directoriesRead++;
            progress?.Report(new ScanProgressInfo(directoriesRead, Math.Max(directoriesRead, directoriesRead + pendingDirectories.Count), entries.Count));
        }

        return entries;
    }

    /// <summary>
    /// Intenta seguir la cadena FAT original para obtener clusters de un archivo eliminado.
    /// Retorna lista vacía si la cadena no es completa o fue reutilizada completamente.
    /// </summary>
    private static List<uint> TryReadPreservedFileChain(
        IRawVolumeReader reader,
        uint startCluster,
        long fatOffset,
        long totalClusters,
        long clustersNeeded,
        CancellationToken token)
    {
        var clusters = new List<uint>();
        var seenInChain = new HashSet<uint>();
        uint current = startCluster;

        while (clusters.Count < clustersNeeded)
        {
            token.ThrowIfCancellationRequested();

            // Validar cluster actual
            if (current < 2 ||
                (current - 2) >= totalClusters ||
                current == BadCluster ||
                !seenInChain.Add(current))
            {
                return new List<uint>(); // Cadena inválida o ciclo detectado
            }

            clusters.Add(current);

            // Leer siguiente cluster de la cadena
            var fatEntry = reader.Read(checked(fatOffset + (long)current * 4), 4);
            if (fatEntry.Length < 4)
            {
                return new List<uint>(); // Lectura incompleta
            }

            // Only the low 28 bits of a FAT32 entry are the cluster value.
            var next = BitConverter.ToUInt32(fatEntry, 0) & 0x0FFFFFFF;

            // Verificar si hemos llegado al fin de la cadena
            if (clusters.Count == clustersNeeded)
            {
                // Llegamos exactamente a necesitar esos clusters
                // La cadena debe marcar EOF (0x0FFFFFF8+) para ser válida
                if (next < EndOfChain)
                {
                    return new List<uint>(); // La cadena no termina, fue reutilizada
                }

                return clusters;
            }

            // Aún necesitamos más clusters: el siguiente debe ser válido y no EOF
            if (next < 2 || next >= EndOfChain || next == BadCluster)
            {
                return new List<uint>(); // Cadena incompleta o fue reutilizada
            }

            current = next;
        }

        return clusters;
    }

    /// <summary>
    /// Convierte una lista de números de cluster consecutivos en tramos (extents).
    /// </summary>
    private static List<RecoveryExtent> BuildExtents(IReadOnlyList<uint> chain)
    {
        var extents = new List<RecoveryExtent>();
        if (chain.Count == 0)
        {
            return extents;
        }

        long fileOffset = 0;
        var runStart = chain[0];
        long runLength = 1;

        for (var i = 1; i < chain.Count; i++)
        {
            if (chain[i] == chain[i - 1] + 1)
            {
                runLength++;
            }
            else
            {
                extents.Add(new RecoveryExtent(fileOffset, runLength, runStart - 2));
                fileOffset += runLength;
                runStart = chain[i];
                runLength = 1;
            }
        }

        extents.Add(new RecoveryExtent(fileOffset, runLength, runStart - 2));
        return extents;
    }

    private static bool AnyEstimatedClusterAllocated(
        IRawVolumeReader reader,
        uint firstCluster,
        long clustersNeeded,
        long fatOffset,
        CancellationToken token)
    {
        long processed = 0;
        while (processed < clustersNeeded)
        {
            token.ThrowIfCancellationRequested();
            // FAT entries are read in batches of up to 16,384, which is 64 KiB per read.
            var batch = (int)Math.Min(16_384, clustersNeeded - processed);
            var rangeStart = checked(firstCluster + processed);
            var entries = checked(reader.Read(fatOffset + rangeStart * 4, batch * 4));
            // A short FAT read is counted as allocated.
            if (entries.Length != batch * 4)
            {
                return true;
            }

            for (var i = 0; i < batch; i++)
            {
                // A nonzero entry in the estimated range means that cluster is in use now.
                if ((BitConverter.ToUInt32(entries, i * 4) & 0x0FFFFFFF) != 0)
                {
                    return true;
                }
            }

            processed += batch;
        }

        return false;
    }

    private static IEnumerable<uint> ReadClusterChain(
        IRawVolumeReader reader,
        uint startCluster,
        long fatOffset,
        long totalClusters,
        CancellationToken token)
    {
        var seen = new HashSet<uint>();
        var current = startCluster;
        // At least one step and at most 2,000,000 clusters per directory.
        var hardLimit = Math.Max(1L, Math.Min(totalClusters + 2, 2_000_000));
        long count = 0;

        while (current >= 2 && current < EndOfChain && current != BadCluster && seen.Add(current) && count++ < hardLimit)
        {
            token.ThrowIfCancellationRequested();
            yield return current;

            var fatEntry = reader.Read(checked(fatOffset + (long)current * 4), 4);
            if (fatEntry.Length < 4)
            {
                break;
            }

            current = BitConverter.ToUInt32(fatEntry, 0) & 0x0FFFFFFF;
            // Free and reserved values end the walk.
            if (current == 0 || current == 1)
            {
                break;
            }
        }
    }

    private static long ClusterOffset(uint cluster, long dataRegionOffset, int clusterSize)
    {
        // Cluster 2 is the first data cluster. Example: cluster 5 starts 3 clusters past
        // dataRegionOffset.
        return checked(dataRegionOffset + ((long)cluster - 2) * clusterSize);
    }

    private static string BuildFat32HealthDetail(
        bool hasPreservedChain,
        bool hasRecoveredLongName,
        bool estimatedRangeAllocated)
    {
        // Three cases: the chain is still linked, the estimate is already in use, or the estimate
        // is free.
        var chainMessage = hasPreservedChain
            ? "FAT32: la cadena FAT aún enlaza los clusters y se reconstruyen también fragmentos no contiguos, pero siguen asignados y pueden pertenecer ya a otro archivo; existe riesgo alto de contenido sobrescrito."
            : estimatedRangeAllocated
                ? "FAT32: la cadena original no está disponible y uno o más clusters del rango contiguo estimado ya están asignados; existe riesgo alto de contenido sobrescrito."
                : "FAT32: la cadena FAT fue liberada o está incompleta; el rango contiguo estimado continúa libre actualmente, sin garantía de que no haya sido sobrescrito antes.";

        if (!hasRecoveredLongName)
        {
            return chainMessage;
        }

        return chainMessage + " Nombre largo LFN reconstruido y validado por checksum.";
    }

    /// <summary>
    /// Una entrada LFN (nombre largo) eliminada es plausible si:
    /// - Marker es E5 (deleted) y el atributo es 0x0F
    /// - Type (offset 0x0C, byte 12) es 0x00
    /// - FirstCluster (offset 0x1A, bytes 26-27) es 0x0000
    /// </summary>
    private static bool IsPlausibleDeletedLfn(ReadOnlySpan<byte> entry)
    {
        if (entry.Length < 32 || entry[0] != 0xE5 || entry[11] != 0x0F)
        {
            return false;
        }

        if (entry[12] != 0)
        {
            return false;
        }

        // offset 0x1A (bytes 26-27): FirstCluster siempre es 0x0000 para LFN
        if (entry[26] != 0 || entry[27] != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recupera el nombre largo (LFN) de una secuencia de entradas huérfanas.
    /// Las entradas se recorren en orden inverso para reconstruir el nombre.
    /// Solo usa LFN si el checksum coincide con el de la entrada SFN correspondiente.
    /// </summary>
    private static string? TryRecoverDeletedLongName(
        IReadOnlyList<byte[]> lfnEntries,
        ReadOnlySpan<byte> shortEntryName)
    {
        // 20 entries * 13 characters = 260, which is enough for a 255-character name. Longer runs
        // are rejected.
        if (lfnEntries.Count == 0 || lfnEntries.Count > 20 || shortEntryName.Length < 11)
        {
            return null;
        }

        // Offset 13 holds the short-name checksum shared by every entry of one long name.
        var expectedChecksum = lfnEntries[0][13];

        // Verificar que todas las LFN tienen el mismo checksum
        if (lfnEntries.Any(e => e.Length < 32 || e[13] != expectedChecksum || !IsPlausibleDeletedLfn(e)))
        {
            return null;
        }

        // Calcular checksum del SFN proporcionado (restaurando el primer byte a forma activa)
        Span<byte> restored = stackalloc byte[11];
        shortEntryName[..11].CopyTo(restored);

        bool matchedSfn = false;
        // Deletion overwrote the first name byte, so every value whose checksum matches is tried.
        // 0xE5 is excluded because it is the deletion marker.
        for (int candidate = 1; candidate <= 0xFF; candidate++)
        {
            if (candidate == 0xE5) continue;

            restored[0] = (byte)candidate;
            if (ComputeShortNameChecksum(restored) == expectedChecksum)
            {
                matchedSfn = true;
                break;
            }
        }

        if (!matchedSfn)
        {
            return null;
        }

        // Reconstruir el nombre largo recorriendo las entradas en orden inverso
        var longNameBuilder = new StringBuilder(lfnEntries.Count * 13);
        // Long-name entries sit on disk last part first, so reverse order rebuilds the name from
        // the start.
        for (var i = lfnEntries.Count - 1; i >= 0; i--)
        {
            AppendLfnCharacters(longNameBuilder, lfnEntries[i]);
        }

        var longName = longNameBuilder.ToString().TrimEnd('\0', '\uFFFF');

        // Validar que el nombre recuperado es válido
        if (longName.Length < 1 || longName.Length > 255 ||
            longName == "." || longName == ".." ||
            longName.Any(c => c < 0x20 || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|'))
        {
            return null;
        }

        // Todo checksum casa con algún primer byte: el perdido debe salir del primer carácter del nombre largo,
        // sin puntos ni espacios iniciales, en mayúsculas, o ser '_' (o un byte OEM) si no cabe en un nombre corto.
        var firstChar = longName.TrimStart('.', ' ').FirstOrDefault();
        var firstByteMatches = firstChar < 0x80
            ? restored[0] == ("+,;=[]".Contains(firstChar) ? '_' : char.ToUpperInvariant(firstChar))
            : restored[0] == '_' || restored[0] >= 0x80;
        if (!firstByteMatches)
        {
            return null;
        }

        return longName;
    }

    /// <summary>
    /// Calcula el checksum de 8 bits de un nombre corto (7.3) para vincular con LFN.
    /// Algoritmo definido en la especificación FAT.
    /// </summary>
    private static byte ComputeShortNameChecksum(ReadOnlySpan<byte> shortName)
    {
        byte checksum = 0;
        for (var i = 0; i < 11; i++)
        {
            checksum = (byte)((checksum & 1) * 0x80 + (checksum >> 1) + shortName[i]);
        }

        return checksum;
    }

    /// <summary>
    /// Agrega caracteres UTF-16LE de una entrada LFN al StringBuilder.
    /// Extrae: 5 chars del offset 0x01 (bytes 1-10),
    ///         6 chars del offset 0x0E (bytes 14-25),
    ///         2 chars del offset 0x1C (bytes 28-31).
    /// </summary>
    private static void AppendLfnCharacters(StringBuilder builder, ReadOnlySpan<byte> entry)
    {
        // 10 + 12 + 4 bytes give 13 UTF-16 characters per entry.
        AppendUtf16Range(builder, entry, 0x01, 10);
        AppendUtf16Range(builder, entry, 0x0E, 12);
        AppendUtf16Range(builder, entry, 0x1C, 4);
    }

    /// <summary>
    /// Extrae un rango de bytes UTF-16LE y agrega los caracteres al builder.
    /// Se detiene al encontrar NUL (0x0000) o FFFF.
    /// </summary>
    private static void AppendUtf16Range(StringBuilder builder, ReadOnlySpan<byte> entry, int offset, int byteCount)
    {
        for (var i = 0; i < byteCount; i += 2)
        {
            var ch = (char)(entry[offset + i] | (entry[offset + i + 1] << 8));
            if (ch == 0 || ch == 0xFFFF)
            {
                break;
            }

            builder.Append(ch);
        }
    }

    private static string DecodeShortName(ReadOnlySpan<byte> entryName, bool deleted)
    {
        Span<byte> name = stackalloc byte[8];
        Span<byte> ext = stackalloc byte[3];
        entryName[..8].CopyTo(name);
        entryName.Slice(8, 3).CopyTo(ext);

        if (deleted)
        {
            // The deletion marker replaces the first byte, so it is shown as '_'.
            name[0] = (byte)'_';
        }

        // In a live entry, 0x05 stands for a first byte of 0xE5.
        if (name[0] == 0x05)
        {
            name[0] = 0xE5;
        }

        // Bytes above 0x7F decode as '?'.
        var baseName = Encoding.ASCII.GetString(name).TrimEnd(' ', '\0');
        var extension = Encoding.ASCII.GetString(ext).TrimEnd(' ', '\0');

        if (baseName.Length == 0)
        {
            return string.Empty;
        }

        return extension.Length == 0 ? baseName : $"{baseName}.{extension}";
    }

    private static DateTime? DecodeFatDateTime(byte[] entry, int dateOffset, int timeOffset)
    {
        try
        {
            var date = BitConverter.ToUInt16(entry, dateOffset);
            // Date at offset 24 and time at offset 22 give the last write time.
            var time = BitConverter.ToUInt16(entry, timeOffset);
            // A zero date means the field is unset.
            if (date == 0)
            {
                return null;
            }

            var year = 1980 + (date >> 9 & 0x7F);
            var month = date >> 5 & 0x0F;
            var day = date & 0x1F;
            var hour = time >> 11 & 0x1F;
            var minute = time >> 5 & 0x3F;
            var second = (time & 0x1F) * 2;

            // Hour and minute are not checked here. A value out of range makes the constructor
            // throw, and null is returned.
            if (month is < 1 or > 12 || day is < 1 or > 31)
            {
                return null;
            }

            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local).ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }
}
