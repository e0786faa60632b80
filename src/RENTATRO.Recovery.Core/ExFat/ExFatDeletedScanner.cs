/*
 * Lists deleted files on an exFAT volume that can still be read back as cluster ranges. It reads
 * the boot sector and walks the directory tree breadth-first from the root, following every
 * allocated subdirectory. In each directory it parses 32-byte entry sets and turns deleted file
 * sets into `DeletedFileEntry` results with extents. The allocation bitmap is found in the root
 * directory on the first pass and reused for later directories, to judge whether a result's
 * clusters have been reallocated. Every read goes through one `RawVolumeReader`, which is disposed
 * when the scan returns.
 */
using System.Text;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.ExFat;

public static class ExFatDeletedScanner
{
    /// <summary>
    /// FAT entry values from this one upward end a chain; values below 2 are also treated as the
    /// end.
    /// </summary>
    private const uint EndOfChain = 0xfffffff8;
    /// <summary>
    /// Caps the bytes gathered per directory. The cap is checked before each cluster is appended.
    /// </summary>
    private const int MaxDirectoryBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Runs the synchronous scan on the thread pool. The token is checked before each directory and
    /// each entry, so a cancel ends the scan with an OperationCanceledException.
    /// </summary>
    public static Task<List<DeletedFileEntry>> ScanDeletedAsync(string driveRoot, IProgress<ScanProgressInfo>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() => ScanDeleted(driveRoot, progress, cancellationToken), cancellationToken);

    private static List<DeletedFileEntry> ScanDeleted(string driveRoot, IProgress<ScanProgressInfo>? progress, CancellationToken token)
    {
        // `AllocationBitmapReader` keeps this reader, so it must not be used after this method
        // returns.
        using var reader = new RawVolumeReader(driveRoot);
        var boot = reader.Read(0, 512);
        // The FileSystemName field at bytes 3..10 must be "EXFAT" padded with three spaces.
        if (boot.Length < 120 || Encoding.ASCII.GetString(boot, 3, 8) != "EXFAT   ") throw new InvalidDataException("Sector de arranque exFAT inválido.");
        // These are the standard exFAT boot sector fields: FatOffset, FatLength,
        // ClusterHeapOffset, ClusterCount and FirstClusterOfRootDirectory. The FAT and heap
        // offsets are counted in sectors.
        var fatOffsetSector = BitConverter.ToUInt32(boot, 80);
        var fatLength = BitConverter.ToUInt32(boot, 84);
        var clusterHeapOffset = BitConverter.ToUInt32(boot, 88);
        var clusterCount = BitConverter.ToUInt32(boot, 92);
        var rootCluster = BitConverter.ToUInt32(boot, 96);
        var bytesPerSectorShift = boot[108];
        var sectorsPerClusterShift = boot[109];
        // Allows 512 to 4096 byte sectors and cluster shifts up to 25. Cluster numbers start at 2,
        // so a root below 2 is invalid.
        if (bytesPerSectorShift is < 9 or > 12 || sectorsPerClusterShift > 25 || fatLength == 0 || clusterCount == 0 || rootCluster < 2) throw new InvalidDataException("Los parámetros exFAT del volumen no son válidos.");
        int bytesPerSector = 1 << bytesPerSectorShift;
        long sectorsPerCluster = 1L << sectorsPerClusterShift;
        // For example, shift 9 and shift 3 give 512 × 8 = 4096-byte clusters.
        long clusterSizeLong = checked(bytesPerSector * sectorsPerCluster);
        if (clusterSizeLong <= 0 || clusterSizeLong > int.MaxValue) throw new InvalidDataException("Tamaño de cluster exFAT no compatible.");
        int clusterSize = (int)clusterSizeLong;
        long fatOffset = checked(fatOffsetSector * bytesPerSector);
        long dataRegionOffset = checked(clusterHeapOffset * bytesPerSector);
        var results = new List<DeletedFileEntry>();
        var pending = new Queue<PendingDirectory>();
        var visited = new HashSet<uint>();
        // Trimming first means both "E:" and "E:\" become "E:\".
        pending.Enqueue(new PendingDirectory(rootCluster, 0, false, driveRoot.TrimEnd('\\') + "\\", true));
        long processed = 0;

        AllocationBitmapReader? allocationBitmap = null;
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested(); var dir = pending.Dequeue();
            // A directory reached twice by its first cluster is read only once. This also stops
            // cycles in a damaged tree.
            if (!visited.Add(dir.FirstCluster)) continue;
            var data = ReadDirectory(reader, dir, fatOffset, dataRegionOffset, clusterSize, clusterCount, token);

            // Only the root holds the bitmap entry. It is searched for once, before any file in
            // the root is judged.
            if (dir.IsRoot && allocationBitmap == null)
                allocationBitmap = TryCreateAllocationBitmapReader(reader, data, fatOffset, dataRegionOffset, clusterSize, clusterCount, token);

            int pos = 0;
            while (pos + 32 <= data.Length)
            {
                token.ThrowIfCancellationRequested(); byte type = data[pos];
                // A type byte of 0 marks the end of the directory, so later bytes are never
                // parsed.
                if (type == 0) break;
                // Masking bit 7 matches both the in-use File entry (0x85) and the deleted one
                // (0x05). Any other type moves on by a single entry.
                if ((type & 0x7f) != 0x05) { pos += 32; continue; }
                int secondary = data[pos + 1]; int setLength = checked((secondary + 1) * 32);
                // A set needs a stream extension and at least one name entry. A set that would run
                // past the buffer is skipped one entry at a time, so the next set is not lost.
                if (secondary < 2 || pos + setLength > data.Length) { pos += 32; continue; }
                bool allocated = (type & 0x80) != 0;
                // Deleted sets must pass the full structure and checksum test. Stale bytes are
                // otherwise easily mistaken for a file.
                if (!allocated && !IsPlausibleDeletedSet(data.AsSpan(pos, setLength))) { pos += setLength; continue; }
                // Bit 4 of FileAttributes marks a directory, and offset 12 holds the last-modified
                // timestamp.
                bool directory = (BitConverter.ToUInt16(data, pos + 4) & 0x10) != 0;
                var modified = DecodeExFatDateTime(BitConverter.ToUInt32(data, pos + 12));
                // Uses the first stream extension (0x40 with the in-use bit masked) and every name
                // entry (0x41), in order.
                int streamExtension = -1; var nameOffsets = new List<int>(); for (int i = 1; i <= secondary; i++) { int p = pos + i * 32; int entryType = data[p] & 0x7f; if (entryType == 0x40 && streamExtension < 0) streamExtension = p; else if (entryType == 0x41) nameOffsets.Add(p); }
                if (streamExtension < 0) { pos += setLength; continue; }
                // These are the standard stream extension fields. Bit 1 of the flags is
                // NoFatChain; then come NameLength, ValidDataLength, FirstCluster and DataLength.
                bool contiguous = (data[streamExtension + 1] & 0x02) != 0; byte nameLength = data[streamExtension + 3]; ulong validDataLength = BitConverter.ToUInt64(data, streamExtension + 8); uint firstCluster = BitConverter.ToUInt32(data, streamExtension + 20); ulong dataLength = BitConverter.ToUInt64(data, streamExtension + 24);
                string name = DecodeName(data, nameOffsets, nameLength);
                if (string.IsNullOrWhiteSpace(name) || firstCluster < 2) { pos += setLength; continue; }

                // Only allocated directories are descended. Deleted directories and allocated
                // files add no results.
                if (allocated && directory && name != "." && name != "..")
                {
                    // Clamped so that a huge on-disk length still fits the `long` in
                    // `PendingDirectory`.
                    long childLength = dataLength > long.MaxValue ? long.MaxValue : (long)dataLength;
                    pending.Enqueue(new PendingDirectory(firstCluster, childLength, contiguous, Path.Combine(dir.Path, name), false));
                }

                else if (!allocated && !directory && dataLength > 0 && dataLength <= long.MaxValue)
                {
                    long length = (long)dataLength;
                    // Rounds up. A 10000-byte file with 4096-byte clusters needs 3 clusters.
                    long clustersNeeded = checked(length + clusterSize - 1) / clusterSize;
                    if (clustersNeeded > 0)
                    {
                        List<RecoveryExtent>? extents = null; string note;
                        // The run must fit in the heap. Heap index is the cluster number minus 2,
                        // so a file starting at cluster 2 may use up to ClusterCount clusters.
                        if (contiguous && (long)firstCluster - 2 + clustersNeeded <= clusterCount)
                        {
                            // A contiguous file is one extent: logical offset 0, clustersNeeded
                            // clusters, heap index firstCluster − 2.
                            extents = new List<RecoveryExtent> { new(0, clustersNeeded, firstCluster - 2) };
                            note = validDataLength < dataLength ? "exFAT: entrada eliminada contigua; parte del rango pudo no contener datos válidos antes del borrado." : "exFAT: entrada eliminada contigua (NoFatChain) con nombre, cluster inicial y longitud conservados.";
                        }
                        else if (!contiguous)
                        {
                            // Recovery goes ahead only if the FAT still links exactly the needed
                            // number of clusters.
                            var fatChain = TryReadPreservedFileChain(reader, firstCluster, fatOffset, clusterCount, clustersNeeded, token);
                            if (fatChain.Count == clustersNeeded) { extents = BuildExtents(fatChain); note = "exFAT: cadena FAT conservada; se reconstruye el archivo aunque esté fragmentado."; }
                            else note = "exFAT: el archivo estaba fragmentado pero su cadena FAT ya no está completa; no se reconstruye para evitar datos incorrectos.";
                        }
                        else note = "exFAT: rango de clusters fuera de los límites válidos del volumen.";
                        if (extents != null)
                        {
                            bool? anyAllocated;
                            // An IOException from a range or read failure leaves the state as null
                            // (unknown). With no bitmap found, `?.` also gives null.
                            try { anyAllocated = allocationBitmap?.AnyAllocated(extents, token); }
                            catch (IOException) { anyAllocated = null; }
                            if (anyAllocated == true)
                                note += " El Allocation Bitmap indica que uno o más clusters ya fueron reasignados; existe riesgo alto de sobrescritura.";
                            else if (anyAllocated == false)
                                note += " Los clusters aparecen libres actualmente en el Allocation Bitmap, sin garantía de que no hayan sido sobrescritos antes.";
                            else
                                note += " No fue posible comprobar el Allocation Bitmap; el estado de reasignación es desconocido.";

                            // Record numbers count results from 1. Only a confirmed reallocation
                            // gives HighRisk; free or unknown bitmap state both give Possible.
                            results.Add(new DeletedFileEntry { RecordNumber = results.Count + 1, ParentRecordNumber = 0, Name = name, OriginalPath = Path.Combine(dir.Path, name), SourceDrive = driveRoot, Extension = Path.GetExtension(name).ToLowerInvariant(), SizeBytes = length, ModifiedUtc = modified, IsDirectory = false, HasResidentData = false, ClusterSize = clusterSize, DataRegionOffset = dataRegionOffset, DataExtents = extents, ClusterHealth = anyAllocated == true ? ClusterRecoveryHealth.HighRisk : ClusterRecoveryHealth.Possible, ClusterHealthDetail = note, FileSystem = "exFAT" });
                        }
                    }
                }
                pos += setLength;
            }

            processed++;
            // The total is a running estimate made of the directories done plus those still
            // queued.
            progress?.Report(new ScanProgressInfo(processed, Math.Max(processed, processed + pending.Count), results.Count));
        }
        return results;
    }

    /// <summary>
    /// Follows the FAT for exactly `clustersNeeded` clusters. Any invalid link, repeated cluster,
    /// short read or early end gives an empty list, so the caller's count test fails.
    /// </summary>
    private static List<uint> TryReadPreservedFileChain(RawVolumeReader reader, uint startCluster, long fatOffset, uint clusterCount, long clustersNeeded, CancellationToken token)
    {
        var chain = new List<uint>();
        var seen = new HashSet<uint>();
        uint current = startCluster;

        while (chain.Count < clustersNeeded)
        {
            token.ThrowIfCancellationRequested();
            if (current < 2 || current - 2 >= clusterCount || !seen.Add(current)) return [];

            chain.Add(current);
            // Stops before reading the last cluster's FAT entry, because its value is never
            // needed.
            if (chain.Count == clustersNeeded) break;

            // Each FAT entry is 4 bytes, indexed by cluster number from the start of the FAT.
            var raw = reader.Read(checked(fatOffset + (long)current * 4), 4);
            if (raw.Length < 4) return [];
            uint next = BitConverter.ToUInt32(raw, 0);
            if (next < 2 || next >= EndOfChain) return [];
            current = next;
        }

        return chain;
    }

    /// <summary>
    /// Checks that a deleted entry set is still whole. It must be a deleted File entry with only
    /// deleted secondaries, exactly one stream extension, and enough name entries. Its stored
    /// SetChecksum must also match.
    /// </summary>
    internal static bool IsPlausibleDeletedSet(ReadOnlySpan<byte> set)
    {
        if (set.Length < 96 || set.Length % 32 != 0) return false;
        if ((set[0] & 0x80) != 0 || (set[0] & 0x7f) != 0x05) return false;
        // SecondaryCount + 1 entries of 32 bytes must equal the span length.
        if ((set[1] + 1) * 32 != set.Length) return false;

        int streamEntries = 0;
        int nameLength = 0;
        int nameEntries = 0;

        for (int p = 32; p < set.Length; p += 32)
        {
            byte type = set[p];
            if ((type & 0x80) != 0) return false;

            switch (type & 0x7f)
            {
                case 0x40:
                    streamEntries++;
                    nameLength = set[p + 3];
                    break;
                case 0x41:
                    nameEntries++;
                    break;
            }
        }

        // Each name entry holds 15 characters, so NameLength 20 needs at least 2 name entries.
        if (streamEntries != 1 || nameLength <= 0 || nameEntries < (nameLength + 14) / 15) return false;

        // The checksum skips its own two bytes (2 and 3) and rotates right by one bit before each
        // add.
        ushort expected = BitConverter.ToUInt16(set.Slice(2, 2));
        ushort checksum = 0;
        for (int i = 0; i < set.Length; i++)
        {
            if (i is 2 or 3) continue;
            // Deleting clears bit 7 of each type byte. Setting it again rebuilds the bytes the
            // checksum was computed over while the set was allocated.
            byte value = i % 32 == 0 ? (byte)(set[i] | 0x80) : set[i];
            checksum = (ushort)(((checksum & 1) != 0 ? 0x8000 : 0) + (checksum >> 1) + value);
        }

        return checksum == expected;
    }

    /// <summary>
    /// Looks for an in-use Allocation Bitmap entry (0x81) whose length covers one bit per cluster.
    /// For 100 clusters, it needs (100 + 7) / 8 = 13 bytes. The first such entry whose FAT chain
    /// covers its full length is returned; null means none qualified.
    /// </summary>
    private static AllocationBitmapReader? TryCreateAllocationBitmapReader(RawVolumeReader reader, byte[] rootDirectory, long fatOffset, long dataRegionOffset, int clusterSize, uint clusterCount, CancellationToken token)
    {
        for (int position = 0; position + 32 <= rootDirectory.Length; position += 32)
        {
            byte type = rootDirectory[position];
            if (type == 0) break;
            if (type != 0x81) continue;
            uint firstCluster = BitConverter.ToUInt32(rootDirectory, position + 20);
            ulong dataLength = BitConverter.ToUInt64(rootDirectory, position + 24);
            ulong expectedBytes = (clusterCount + 7UL) / 8;
            if (firstCluster < 2 || firstCluster - 2 >= clusterCount || dataLength < expectedBytes || dataLength > long.MaxValue) continue;

            long clustersNeeded = checked((long)dataLength + clusterSize - 1) / clusterSize;
            var chain = new List<uint>();
            foreach (uint cluster in ReadFatChain(reader, firstCluster, fatOffset, clusterCount, token))
            {
                chain.Add(cluster);
                if (chain.Count >= clustersNeeded) break;
            }
            if (chain.Count == clustersNeeded) return new AllocationBitmapReader(reader, chain, dataRegionOffset, clusterSize, clusterCount);
        }
        return null;
    }

    /// <summary>
    /// Merges runs of consecutive cluster numbers. Chain [10, 11, 12, 20] gives (0, 3, 8) and (3,
    /// 1, 18): logical offset, run length and cluster number minus 2.
    /// </summary>
    private static List<RecoveryExtent> BuildExtents(IReadOnlyList<uint> chain)
    {
        var extents = new List<RecoveryExtent>();
        if (chain.Count == 0) return extents;
        long logicalStart = 0;
        long physicalStart = chain[0];
        long count = 1;
        for (int i = 1; i < chain.Count; i++)
        {
            if (chain[i] == chain[i - 1] + 1)
            {
                count++;
                continue;
            }
            extents.Add(new RecoveryExtent(logicalStart, count, physicalStart - 2));
            logicalStart += count;
            physicalStart = chain[i];
            count = 1;
        }
        extents.Add(new RecoveryExtent(logicalStart, count, physicalStart - 2));
        return extents;
    }

    private static byte[] ReadDirectory(RawVolumeReader reader, PendingDirectory dir, long fatOffset, long dataRegionOffset, int clusterSize, uint clusterCount, CancellationToken token)
    {
        using var ms = new MemoryStream();
        // The root is always read through the FAT. A NoFatChain subdirectory is read as a
        // contiguous run sized from DataLength.
        if (!dir.IsRoot && dir.NoFatChain && dir.DataLength > 0)
        {
            long clusters = Math.Min((dir.DataLength + clusterSize - 1) / clusterSize, clusterCount);
            for (long i = 0; i < clusters && ms.Length < MaxDirectoryBytes; i++)
            {
                token.ThrowIfCancellationRequested();
                uint cluster = checked((uint)(dir.FirstCluster + i));
                if (cluster < 2 || cluster - 2 >= clusterCount) break;
                AppendCluster(reader, ms, cluster, dataRegionOffset, clusterSize);
            }
        }
        else
        {
            foreach (uint cluster in ReadFatChain(reader, dir.FirstCluster, fatOffset, clusterCount, token))
            {
                if (ms.Length >= MaxDirectoryBytes) break;
                AppendCluster(reader, ms, cluster, dataRegionOffset, clusterSize);
            }
        }
        // Trims the cluster padding past the recorded length. The root has DataLength 0, so it is
        // never trimmed.
        if (dir.DataLength > 0 && ms.Length > dir.DataLength) ms.SetLength(dir.DataLength);
        return ms.ToArray();
    }

    private static void AppendCluster(RawVolumeReader reader, Stream output, uint cluster, long dataRegionOffset, int clusterSize)
    {
        long offset = checked(dataRegionOffset + ((long)cluster - 2) * clusterSize);
        var bytes = reader.Read(offset, clusterSize);
        // A short or empty read appends only what came back, so later offsets in the buffer shift.
        if (bytes.Length > 0) output.Write(bytes, 0, bytes.Length);
    }

    private static IEnumerable<uint> ReadFatChain(RawVolumeReader reader, uint startCluster, long fatOffset, uint clusterCount, CancellationToken token)
    {
        var seen = new HashSet<uint>();
        uint current = startCluster;
        // Limits iterations to ClusterCount + 2 or one million, whichever is smaller. The `seen`
        // set also ends a chain that loops.
        long hardLimit = Math.Min(clusterCount + 2L, 1_000_000);
        for (long i = 0; i < hardLimit; i++)
        {
            token.ThrowIfCancellationRequested();
            if (current < 2 || current - 2 >= clusterCount || !seen.Add(current)) yield break;
            yield return current;
            var raw = reader.Read(checked(fatOffset + (long)current * 4), 4);
            if (raw.Length < 4) yield break;
            uint next = BitConverter.ToUInt32(raw, 0);
            if (next >= EndOfChain || next < 2) yield break;
            current = next;
        }
    }

    /// <summary>
    /// DataLength 0 means the length is unknown and the directory is not trimmed. `NoFatChain`
    /// picks the contiguous read path.
    /// </summary>
    private sealed record PendingDirectory(uint FirstCluster, long DataLength, bool NoFatChain, string Path, bool IsRoot = false);

    /// <summary>
    /// Maps a heap index to its bit: byte index/8, bit index%8. For example, with 4096-byte
    /// clusters, heap index 40000 is byte 5000, found in bitmap cluster 1 at offset 904, bit 0.
    /// </summary>
    private sealed class AllocationBitmapReader(RawVolumeReader reader, IReadOnlyList<uint> chain, long dataRegionOffset, int clusterSize, uint clusterCount)
    {
        /// <summary>
        /// Caches one bitmap cluster; -1 means nothing has been loaded yet.
        /// </summary>
        private long _cachedLogicalCluster = -1;
        private byte[] _cachedBytes = Array.Empty<byte>();

        /// <summary>
        /// Returns true at the first set bit in any extent. Out-of-range extents or a failed read
        /// throw IOException rather than return an answer.
        /// </summary>
        public bool AnyAllocated(IReadOnlyList<RecoveryExtent> extents, CancellationToken token)
        {
            foreach (var extent in extents.Where(e => e.PhysicalClusterStart.HasValue && e.ClusterCount > 0))
            {
                long start = extent.PhysicalClusterStart!.Value;
                long end = checked(start + extent.ClusterCount);
                if (start < 0 || end > clusterCount) throw new IOException("Rango fuera del Allocation Bitmap exFAT.");
                for (long cluster = start; cluster < end; cluster++)
                {
                    token.ThrowIfCancellationRequested();
                    long byteIndex = cluster / 8;
                    long logicalCluster = byteIndex / clusterSize;
                    if (logicalCluster < 0 || logicalCluster >= chain.Count) throw new IOException("Allocation Bitmap exFAT incompleto.");
                    if (_cachedLogicalCluster != logicalCluster)
                    {
                        uint physicalCluster = chain[(int)logicalCluster];
                        long offset = checked(dataRegionOffset + ((long)physicalCluster - 2) * clusterSize);
                        _cachedBytes = reader.Read(offset, clusterSize);
                        if (_cachedBytes.Length != clusterSize) throw new IOException("No fue posible leer el Allocation Bitmap exFAT.");
                        _cachedLogicalCluster = logicalCluster;
                    }
                    int offsetInCluster = (int)(byteIndex % clusterSize);
                    int mask = 1 << (int)(cluster % 8);
                    if ((_cachedBytes[offsetInCluster] & mask) != 0) return true;
                }
            }
            return false;
        }
    }

    private static string DecodeName(byte[] bytes, IReadOnlyList<int> nameOffsets, int nameLength)
    {
        // Characters are UTF-16 code units, up to 15 per name entry, taken in entry order until
        // NameLength is reached.
        if (nameLength <= 0 || nameOffsets.Count == 0) return "";
        var sb = new StringBuilder(nameLength);
        foreach (int offset in nameOffsets)
            for (int i = 0; i < 15 && sb.Length < nameLength; i++)
            {
                ushort ch = BitConverter.ToUInt16(bytes, offset + 2 + i * 2);
                // A 0 or 0xFFFF unit ends the current entry only; the next name entry is still
                // read.
                if (ch == 0 || ch == 0xffff) break;
                sb.Append((char)ch);
            }
        // Trimming means an all-space name becomes empty, and the caller then skips it.
        return sb.ToString().Trim();
    }

    private static DateTime? DecodeExFatDateTime(uint value)
    {
        try
        {
            ushort time = (ushort)(value & 0xffff);
            ushort date = (ushort)(value >> 16);
            // Uses the DOS-style layout: the high 16 bits hold year-since-1980, month and day; the
            // low 16 bits hold hours, minutes and two-second units, so a field of 29 gives 58
            // seconds.
            int year = 1980 + ((date >> 9) & 0x7f);
            int month = (date >> 5) & 0x0f;
            int day = date & 0x1f;
            int hour = (time >> 11) & 0x1f;
            int minute = (time >> 5) & 0x3f;
            int second = (time & 0x1f) * 2;
            if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59) return null;
            // The stored value is treated as local time and converted to UTC. Impossible days,
            // such as the 31st of a 30-day month, make `DateTime` throw, and the catch returns
            // null.
            return DateTime.SpecifyKind(new DateTime(year, month, day, hour, minute, second), DateTimeKind.Local).ToUniversalTime();
        }
        catch { return null; }
    }
}
