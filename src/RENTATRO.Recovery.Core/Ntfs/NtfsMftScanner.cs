/*
 * Scans an NTFS volume's master file table for records whose in-use flag is clear and returns one
 * entry for each such record that has a readable file name. ScanDeleted reads the boot sector for
 * the volume geometry, then loads record 0 to get the run list of the table's own unnamed data
 * attribute. It then reads every record by logical offset through ReadMftBytes, and
 * TryPrepareFileRecord applies the update-sequence fixups before ParseRecordMetadata reads names,
 * flags and data runs. For deleted records with an attribute list, ResolveAttributeListData
 * follows extension records and merges their runs, and BuildPath rebuilds full paths from a name
 * map filled during the pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;
using System.Buffers.Binary;
using System.Linq;
using System.IO;
using System.Text;

namespace RENTATRO.Recovery.Core.Ntfs;

public sealed class NtfsMftScanner
{
/// <summary>
/// Expected little-endian value of a record's first four bytes; TryPrepareFileRecord rejects any
/// buffer whose header differs.
/// </summary>
private const uint FileSignature = 0x454C4946;
/// <summary>
/// Attribute type value that ends a record's attribute sequence; every attribute walker in this
/// class stops when it reads it.
/// </summary>
private const uint AttributeEnd = 0xFFFFFFFF;
private const uint AttrAttributeList = 0x20;
private const uint AttrFileName = 0x30;
private const uint AttrData = 0x80;
/// <summary>
/// Fixups always patch the last two bytes of each 512-byte block, whatever FileRecordSize is.
/// </summary>
private const int UpdateSequenceStride = 512;

/// <summary>
/// Runs the synchronous scan on the thread pool. The same token is checked once per record, so a
/// cancellation during the scan ends the task as canceled.
/// </summary>
public static Task<List<DeletedFileEntry>> ScanDeletedAsync(
string driveRoot,
IProgress<ScanProgressInfo>? progress = null,
CancellationToken cancellationToken = default)
{
return Task.Run(() => ScanDeleted(driveRoot, progress, cancellationToken), cancellationToken);

}

private static List<DeletedFileEntry> ScanDeleted(
    string driveRoot,
    IProgress<ScanProgressInfo>? progress,
    CancellationToken cancellationToken)
{
    using var reader = new RawVolumeReader(driveRoot);
    // Every later offset comes from the geometry parsed out of these first 512 bytes.
    var geometry = ParseBootSector(reader.Read(0, 512));
    // Record 0 is read straight from the cluster named in the boot sector because the table's run
    // list is not known yet. The checked multiplication throws OverflowException instead of
    // wrapping on a huge cluster number.
    var mftRecord = PrepareFileRecord(reader.Read(checked(geometry.MftCluster * geometry.ClusterSize), geometry.FileRecordSize));
    var mftData = ParseMftDataAttribute(mftRecord);

    // Without runs or a positive size no record offset can be mapped, so the scan throws rather
    // than returning an empty list.
    if (mftData.Runs.Count == 0 || mftData.RealSize <= 0)
    {
        throw new InvalidDataException("No fue posible localizar el flujo de datos de $MFT.");
    }

    // Integer division drops a trailing partial record. For example, RealSize 262,144 with
    // 1024-byte records gives 256 records, numbered 0 to 255. Math.Max keeps at least one
    // iteration.
    var totalRecords = Math.Max(1, mftData.RealSize / geometry.FileRecordSize);
    // Holds every named record, in use or not, so the paths of deleted entries can pass through
    // live directories.
    var nodes = new Dictionary<long, FileNameNode>();
    var entries = new List<DeletedFileEntry>();

    for (long recordNumber = 0; recordNumber < totalRecords; recordNumber++)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var recordOffset = checked(recordNumber * geometry.FileRecordSize);
        var raw = ReadMftBytes(reader, mftData.Runs, geometry.ClusterSize, recordOffset, geometry.FileRecordSize);

        // On the first short read the loop ends instead of skipping, so no record after that point
        // is scanned.
        if (raw.Length != geometry.FileRecordSize)
        {
            break;
        }

        // Buffers that fail the signature or fixup checks are skipped without producing a node.
        if (!TryPrepareFileRecord(raw, out var record))
        {
            continue;
        }

        RecordMetadata? metadata;
        try
        {
            metadata = ParseRecordMetadata(record, recordNumber);
        }
        catch (Exception ex) when (ex is InvalidDataException or OverflowException)
        {
            // Un registro dañado se omite; el resto de la $MFT sigue analizándose.
            metadata = null;
        }

        if (metadata is not null && !string.IsNullOrWhiteSpace(metadata.Name))
        {
            // Stores the chosen name and its parent for BuildPath. Records without a name get no
            // node, so any path that reaches them stops there.
            nodes[recordNumber] = new FileNameNode(metadata.Name, metadata.ParentRecordNumber);

            // Only records with the in-use bit clear become entries, and the "." and ".." names
            // are excluded.
            if (!metadata.IsInUse && metadata.Name is not "." and not "..")
            {
                // This call may read further records from the volume, which is why it runs inside
                // the loop for each deleted record.
                var resolvedData = ResolveAttributeListData(reader, mftData.Runs, geometry, totalRecords, metadata, cancellationToken);
                // The larger size wins. For example, a base size of 0 and a size of 5,000,000 from
                // a fragment gives 5,000,000.
                var sizeBytes = Math.Max(metadata.SizeBytes, resolvedData.SizeBytes);

                // Directories get an empty extension. Each extent is copied as logical start,
                // cluster count and physical start; the physical start stays null for runs that
                // have no offset field.
                entries.Add(new DeletedFileEntry
                {
                    RecordNumber = recordNumber,
                    ParentRecordNumber = metadata.ParentRecordNumber,
                    Name = metadata.Name,
                    Extension = metadata.IsDirectory ? string.Empty : Path.GetExtension(metadata.Name),
                    SizeBytes = sizeBytes,
                    ModifiedUtc = metadata.ModifiedUtc,
                    IsDirectory = metadata.IsDirectory,
                    HasResidentData = metadata.HasResidentData,
                    SourceDrive = driveRoot,
                    ResidentData = metadata.ResidentData,
                    ClusterSize = geometry.ClusterSize,
                    DataExtents = resolvedData.DataRuns.Select(r => new RecoveryExtent(r.LogicalClusterStart, r.ClusterCount, r.PhysicalClusterStart)).ToArray(),
                    IsCompressed = metadata.IsCompressed || resolvedData.IsCompressed,
                    IsEncrypted = metadata.IsEncrypted || resolvedData.IsEncrypted,
                    IsSparse = metadata.IsSparse || resolvedData.IsSparse,
                    HasUnresolvedAttributeList = resolvedData.HasUnresolvedDataReferences
                });
            }
        }

        // Reports on record 0, on every 512th record and on the last one, which limits how many
        // progress callbacks are made.
        if (recordNumber % 512 == 0 || recordNumber + 1 == totalRecords)
        {
            progress?.Report(new ScanProgressInfo(recordNumber + 1, totalRecords, entries.Count));
        }
    }

    // Paths are built only after the full pass, because a parent can have a higher record number
    // than its child.
    foreach (var entry in entries)
    {
        entry.OriginalPath = BuildPath(entry.ParentRecordNumber, entry.Name, nodes, driveRoot);
    }

    // This final report is sent even when the loop broke early, so consumers see progress reach
    // totalRecords.
    progress?.Report(new ScanProgressInfo(totalRecords, totalRecords, entries.Count));
    return entries;
}

/// <summary>
/// Reads fixed boot-sector fields: bytes per sector at 11, sectors per cluster at 13, the table's
/// starting cluster at 48 and the record-size byte at 64. It throws NotSupportedException when the
/// OEM id does not start with NTFS, and InvalidDataException when a field is zero or the record
/// size is outside 1 byte to 1 MiB.
/// </summary>
private static NtfsGeometry ParseBootSector(byte[] boot)
{
    if (boot.Length < 80)
    {
        throw new InvalidDataException("Boot sector NTFS incompleto.");
    }

    var oemId = Encoding.ASCII.GetString(boot, 3, 8);
    if (!oemId.StartsWith("NTFS", StringComparison.OrdinalIgnoreCase))
    {
        throw new NotSupportedException("La unidad seleccionada no utiliza NTFS. WELNETIX BIOS Recovery soporta NTFS en esta etapa.");
    }

    var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11, 2));
    var sectorsPerCluster = boot[13];
    if (bytesPerSector == 0 || sectorsPerCluster == 0)
    {
        throw new InvalidDataException("Geometría NTFS inválida.");
    }

    // For example, 512 bytes per sector times 8 sectors gives a cluster size of 4096.
    var clusterSize = checked(bytesPerSector * sectorsPerCluster);
    var mftCluster = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48, 8));
    // A negative signed byte gives the record size as a power of two: 0xF6 is -10, so the size is
    // 1 << 10 = 1024 bytes. A positive value counts whole clusters.
    var rawClustersPerFileRecord = unchecked((sbyte)boot[64]);
    int fileRecordSize = rawClustersPerFileRecord < 0
        ? 1 << -rawClustersPerFileRecord
        : checked(rawClustersPerFileRecord * clusterSize);

    if (fileRecordSize <= 0 || fileRecordSize > 1024 * 1024)
    {
        throw new InvalidDataException("Tamaño de registro MFT inválido.");
    }

    return new NtfsGeometry(clusterSize, mftCluster, fileRecordSize);
}

/// <summary>
/// Walks the attributes starting at the offset stored at byte 20 of the record, and returns the
/// first unnamed non-resident data attribute, with its real size at +48, run-list offset at +32 and
/// starting VCN at +16. A malformed length stops the walk and gives an empty result, which
/// ScanDeleted rejects.
/// </summary>
private static MftDataInfo ParseMftDataAttribute(byte[] record)
{
    int offset = ReadUInt16(record, 20);
    while (offset + 16 <= record.Length)
    {
        var type = ReadUInt32(record, offset);
        if (type == AttributeEnd)
        {
            break;
        }

        // The checked cast throws OverflowException for a length above int.MaxValue.
        var length = checked((int)ReadUInt32(record, offset + 4));
        if (length < 16 || offset + length > record.Length)
        {
            break;
        }

        var nonResident = record[offset + 8] != 0;
        var nameLength = record[offset + 9];
        if (type == AttrData && nonResident && nameLength == 0)
        {
            // A non-resident header needs at least 64 bytes to hold the fields read below.
            if (length < 64)
            {
                break;
            }

            var runOffset = ReadUInt16(record, offset + 32);
            var realSize = ReadInt64(record, offset + 48);
            if (runOffset >= length)
            {
                break;
            }

            var lowestVcn = ReadInt64(record, offset + 16);
            var runs = ParseRunList(record.AsSpan(offset + runOffset, length - runOffset), lowestVcn);
            return new MftDataInfo(realSize, runs);
        }

        offset += length;
    }

    return new MftDataInfo(0, new List<DataRun>());
}

/// <summary>
/// Each entry starts with a header byte: its low nibble is the byte width of the cluster count and
/// its high nibble the width of a signed offset relative to the previous physical start. For
/// example, header 0x21 with count byte 0x10 and offset bytes 00 01 gives 16 clusters at cluster
/// 256. A following 0x11 entry with offset byte 0xF0 (-16) then starts at cluster 240.
/// </summary>
private static List<DataRun> ParseRunList(ReadOnlySpan<byte> runList, long initialLogicalCluster = 0)
{
    var runs = new List<DataRun>();
    long currentLcn = 0;
    var logicalCluster = initialLogicalCluster;
    var offset = 0;

    while (offset < runList.Length)
    {
        var header = runList[offset++];
        // A zero header ends the list, and running out of bytes also ends it without an error.
        if (header == 0)
        {
            break;
        }

        var lengthSize = header & 0x0F;
        var offsetSize = header >> 4;
        // Throws InvalidDataException. The main scan catches this per record, and
        // ResolveAttributeListData catches it per fragment.
        if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || offset + lengthSize + offsetSize > runList.Length)
        {
            throw new InvalidDataException("Run list NTFS inválida.");
        }

        var clusterCount = ReadUnsignedLittleEndian(runList.Slice(offset, lengthSize));
        offset += lengthSize;

        long? physicalCluster = null;
        // With an offset width of zero the run keeps a null physical start, and currentLcn stays
        // unchanged so the next delta is still relative to the last located run.
        if (offsetSize > 0)
        {
            var delta = ReadSignedLittleEndian(runList.Slice(offset, offsetSize));
            currentLcn = checked(currentLcn + delta);
            physicalCluster = currentLcn;
        }
        offset += offsetSize;

        runs.Add(new DataRun(logicalCluster, checked((long)clusterCount), physicalCluster));
        // The logical cluster advances for every run, including runs with no physical start.
        logicalCluster = checked(logicalCluster + (long)clusterCount);
    }

    return runs;
}

/// <summary>
/// Maps a logical byte range of a run-mapped stream onto volume reads, crossing run boundaries as
/// needed. It returns a shorter array when a logical cluster is in no run or a read comes back
/// short, and callers detect this by the array length. Example: with 4096-byte clusters, offset
/// 5000 is logical cluster 1 at byte 904; in a run starting at logical 0 and physical 100, the read
/// begins at (100 + 1) * 4096 + 904 = 414,600.
/// </summary>
private static byte[] ReadMftBytes(RawVolumeReader reader, IReadOnlyList<DataRun> runs, int clusterSize, long logicalByteOffset, int count)
{
    var output = new byte[count];
    var copied = 0;
    var currentLogicalByte = logicalByteOffset;

    while (copied < count)
    {
        var logicalCluster = currentLogicalByte / clusterSize;
        var intraClusterOffset = (int)(currentLogicalByte % clusterSize);
        var run = runs.FirstOrDefault(r => logicalCluster >= r.LogicalClusterStart && logicalCluster < r.LogicalClusterStart + r.ClusterCount);

        if (run is null)
        {
            return output[..copied];
        }

        var offsetInRun = logicalCluster - run.LogicalClusterStart;
        // Bytes left in this run from the current position, which caps the size of this chunk.
        var availableInRun = checked((run.ClusterCount - offsetInRun) * clusterSize - intraClusterOffset);
        var bytesInRun = (int)Math.Min(count - copied, availableInRun);
        if (!run.PhysicalClusterStart.HasValue)
        {
            Array.Clear(output, copied, bytesInRun);
        }
        else
        {
            var physicalOffset = checked((run.PhysicalClusterStart.Value + offsetInRun) * clusterSize + intraClusterOffset);
            var chunk = reader.Read(physicalOffset, bytesInRun);
            if (chunk.Length != bytesInRun)
            {
                return output[..copied];
            }
            Buffer.BlockCopy(chunk, 0, output, copied, bytesInRun);
        }

        copied += bytesInRun;
        currentLogicalByte += bytesInRun;
    }

    return output;
}

/// <summary>
/// Header flags at byte 22 give in-use (bit 0) and directory (bit 1). The walk collects the
/// attribute list, the best-ranked file name, and the flags, resident content or runs of unnamed
/// data attributes. It returns null when no file name decodes. Exceptions from ParseRunList and
/// checked casts reach the caller, which catches them.
/// </summary>
private static RecordMetadata? ParseRecordMetadata(byte[] record, long recordNumber)
{
    var flags = ReadUInt16(record, 22);
    var inUse = (flags & 0x0001) != 0;
    var directory = (flags & 0x0002) != 0;
    int offset = ReadUInt16(record, 20);
    FileNameMetadata? bestName = null;
    var hasResidentData = false;
    byte[]? residentData = null;
    var dataRuns = new List<DataRun>();
    var isCompressed = false;
    var isEncrypted = false;
    var isSparse = false;
    long realDataSize = 0;
    AttributeListInfo? attributeList = null;

    while (offset + 16 <= record.Length)
    {
        var type = ReadUInt32(record, offset);
        if (type == AttributeEnd)
        {
            break;
        }

        var length = checked((int)ReadUInt32(record, offset + 4));
        if (length < 16 || offset + length > record.Length)
        {
            break;
        }

        var nonResident = record[offset + 8] != 0;
        var nameLength = record[offset + 9];

        if (type == AttrAttributeList)
        {
            if (!nonResident)
            {
                var valueLength = checked((int)ReadUInt32(record, offset + 16));
                var valueOffset = ReadUInt16(record, offset + 20);
                // The resident value must fit inside the attribute; otherwise the attribute list
                // is ignored.
                if (valueOffset >= 0 && valueLength >= 0 && valueOffset + valueLength <= length)
                {
                    attributeList = new AttributeListInfo(record.AsSpan(offset + valueOffset, valueLength).ToArray(), 0, new List<DataRun>());
                }
            }
            else if (length >= 64)
            {
                var lowestVcn = ReadInt64(record, offset + 16);
                var runOffset = ReadUInt16(record, offset + 32);
                var realSize = ReadInt64(record, offset + 48);
                // A non-resident list keeps only its size and runs here; ResolveAttributeListData
                // reads its bytes later.
                if (runOffset > 0 && runOffset < length && realSize > 0)
                {
                    var runs = ParseRunList(record.AsSpan(offset + runOffset, length - runOffset), lowestVcn);
                    attributeList = new AttributeListInfo(null, realSize, runs);
                }
            }
        }
        else if (type == AttrFileName && !nonResident)
        {
            var valueLength = checked((int)ReadUInt32(record, offset + 16));
            var valueOffset = ReadUInt16(record, offset + 20);
            // The fixed part of the value is 66 bytes: parent reference at 0, modification time at
            // 16, real size at 48, name length in characters at 64 and namespace at 65. The UTF-16
            // name follows at 66.
            if (valueOffset + valueLength <= length && valueLength >= 66)
            {
                var value = record.AsSpan(offset + valueOffset, valueLength);
                var nameLen = value[64];
                var nameSpace = value[65];
                var byteLen = nameLen * 2;
                if (66 + byteLen <= value.Length)
                {
                    var name = Encoding.Unicode.GetString(value.Slice(66, byteLen));
                    // Only the low 48 bits of the reference are kept as the parent record number.
                    var parent = ReadUInt64(value, 0) & 0xFFFF_FFFFFFFFUL;
                    var realSize = ReadInt64(value, 48);
                    var modified = FileTimeToUtc(ReadInt64(value, 16));
                    var candidate = new FileNameMetadata(name, (long)parent, Math.Max(0, realSize), modified, nameSpace);
                    // The first decoded name is kept and is replaced only by a name of strictly
                    // higher rank, so on ties the earlier name stays.
                    if (bestName is null || IsPreferredNamespace(candidate.Namespace, bestName.Namespace))
                    {
                        bestName = candidate;
                    }
                }
            }
        }
        else if (type == AttrData && nameLength == 0 && !directory)
        {
            // Data attributes are only read for non-directories, and named streams are skipped by
            // the nameLength test above.
            var attributeFlags = ReadUInt16(record, offset + 12);
            isCompressed |= (attributeFlags & 0x0001) != 0;
            isEncrypted |= (attributeFlags & 0x4000) != 0;
            isSparse |= (attributeFlags & 0x8000) != 0;

            if (!nonResident)
            {
                var valueLength = checked((int)ReadUInt32(record, offset + 16));
                var valueOffset = ReadUInt16(record, offset + 20);
                if (valueLength >= 0 && valueOffset + valueLength <= length)
                {
                    // When the record has several unnamed data attributes, the size is the largest
                    // one seen.
                    realDataSize = Math.Max(realDataSize, valueLength);
                    hasResidentData = true;
                    residentData = record.AsSpan(offset + valueOffset, valueLength).ToArray();
                }
            }
            else if (length >= 64)
            {
                // Runs from several non-resident attributes in the same record are appended in the
                // order the attributes appear.
                realDataSize = Math.Max(realDataSize, ReadInt64(record, offset + 48));
                var lowestVcn = ReadInt64(record, offset + 16);
                var runOffset = ReadUInt16(record, offset + 32);
                if (runOffset > 0 && runOffset < length)
                {
                    dataRuns.AddRange(ParseRunList(record.AsSpan(offset + runOffset, length - runOffset), lowestVcn));
                }
            }
        }

        offset += length;
    }

    if (bestName is null)
    {
        return null;
    }

    // A realDataSize of zero falls back to the size stored in the file name attribute.
    return new RecordMetadata(
        recordNumber,
        bestName.Name,
        bestName.ParentRecordNumber,
        realDataSize > 0 ? realDataSize : bestName.RealSize,
        bestName.ModifiedUtc,
        inUse,
        directory,
        hasResidentData,
        residentData,
        dataRuns,
        isCompressed,
        isEncrypted,
        isSparse,
        attributeList);
}

/// <summary>
/// Builds the full run map of a deleted record whose data may continue in extension records. With
/// no attribute list, for a directory, or with resident data, the direct runs come back unchanged.
/// Otherwise it reads the list and loads each unnamed data fragment's record through the table's
/// runs. It checks the back reference and adds the runs of the matching fragment. Any fragment it
/// cannot load or match, or a final map that does not cover the size, sets
/// HasUnresolvedDataReferences.
/// </summary>
private static AttributeListResolution ResolveAttributeListData(
    RawVolumeReader reader,
    IReadOnlyList<DataRun> mftRuns,
    NtfsGeometry geometry,
    long totalRecords,
    RecordMetadata metadata,
    CancellationToken cancellationToken)
{
    var directMap = metadata.DataRuns
        .OrderBy(r => r.LogicalClusterStart)
        .ToList();

    if (metadata.AttributeList is null || metadata.IsDirectory || metadata.HasResidentData)
    {
        return new AttributeListResolution(
            metadata.SizeBytes,
            directMap,
            metadata.IsCompressed,
            metadata.IsEncrypted,
            metadata.IsSparse,
            HasUnresolvedDataReferences: false);
    }

    byte[] attributeListBytes;
    try
    {
        if (metadata.AttributeList.ResidentBytes is not null)
        {
            attributeListBytes = metadata.AttributeList.ResidentBytes;
        }
        else
        {
            var listSize = metadata.AttributeList.RealSize;
            // A list of zero bytes or more than 16 MiB is not read and is reported as unresolved.
            if (listSize <= 0 || listSize > 16 * 1024 * 1024)
            {
                return new AttributeListResolution(
                    metadata.SizeBytes,
                    directMap,
                    metadata.IsCompressed,
                    metadata.IsEncrypted,
                    metadata.IsSparse,
                    HasUnresolvedDataReferences: true);
            }

            // The list is read through its own runs, starting at logical byte 0; the 16 MiB cap
            // keeps the int cast in range.
            attributeListBytes = ReadMftBytes(reader, metadata.AttributeList.Runs, geometry.ClusterSize, 0, checked((int)listSize));
            if (attributeListBytes.Length != listSize)
            {
                return new AttributeListResolution(
                    metadata.SizeBytes,
                    directMap,
                    metadata.IsCompressed,
                    metadata.IsEncrypted,
                    metadata.IsSparse,
                    HasUnresolvedDataReferences: true);
            }
        }
    }
    catch
    {
        // Un atributo parcial debe marcarse como no resuelto.
        return new AttributeListResolution(
            metadata.SizeBytes,
            directMap,
            metadata.IsCompressed,
            metadata.IsEncrypted,
            metadata.IsSparse,
            HasUnresolvedDataReferences: true);
    }

    var fragments = ParseAttributeListEntries(attributeListBytes)
        .Where(e => e.Type == AttrData && e.NameLength == 0)
        .OrderBy(e => e.LowestVcn)
        .ToArray();

    // When the list names no unnamed data fragments, the direct map is returned as resolved.
    if (fragments.Length == 0)
    {
        return new AttributeListResolution(
            metadata.SizeBytes,
            directMap,
            metadata.IsCompressed,
            metadata.IsEncrypted,
            metadata.IsSparse,
            HasUnresolvedDataReferences: false);
    }

    // ToList materializa una copia mutable del mapa primario.
    var allRuns = directMap.ToList();
    long realSize = metadata.SizeBytes;
    bool compressed = metadata.IsCompressed;
    bool encrypted = metadata.IsEncrypted;
    bool sparse = metadata.IsSparse;
    bool unresolved = false;
    // The key combines record, instance and starting VCN, so an entry listed twice is processed
    // only once.
    var seenReferences = new HashSet<(long RecordNumber, ushort Instance, long LowestVcn)>();

    foreach (var fragment in fragments)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Evita bucles cuando un atributo remite a su propio registro con otro campo VCN.
        if (!seenReferences.Add((fragment.RecordNumber, fragment.Instance, fragment.LowestVcn)) || fragment.RecordNumber == metadata.RecordNumber)
        {
            continue;
        }

        byte[] extensionRecord;
        try
        {
            // A record number outside the table is flagged without any read; continue inside try
            // still moves to the next fragment.
            if (fragment.RecordNumber < 0 || fragment.RecordNumber >= totalRecords)
            {
                unresolved = true;
                continue;
            }

            var offset = checked(fragment.RecordNumber * geometry.FileRecordSize);
            var raw = ReadMftBytes(reader, mftRuns, geometry.ClusterSize, offset, geometry.FileRecordSize);
            if (raw.Length != geometry.FileRecordSize || !TryPrepareFileRecord(raw, out extensionRecord))
            {
                unresolved = true;
                continue;
            }

            // Un fragmento válido apunta de vuelta al registro donde empieza la referencia.
            var baseReferenceRecord = ReadUInt64(extensionRecord, 32) & 0xFFFF_FFFFFFFFUL;
            // A zero base reference does not count as a mismatch, so such a record is still
            // searched for the fragment.
            if (baseReferenceRecord != 0 && (long)baseReferenceRecord != metadata.RecordNumber)
            {
                unresolved = true;
                continue;
            }

            var fragmentData = ParseDataAttributeFragment(extensionRecord, fragment.Instance, fragment.LowestVcn);
            if (fragmentData is null)
            {
                unresolved = true;
                continue;
            }

            // Fragment runs are appended as they are; exact duplicates are removed when the map is
            // merged below.
            allRuns.AddRange(fragmentData.Runs);
            realSize = Math.Max(realSize, fragmentData.RealSize);
            compressed |= fragmentData.IsCompressed;
            encrypted |= fragmentData.IsEncrypted;
            sparse |= fragmentData.IsSparse;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OverflowException or ArgumentOutOfRangeException)
        {
            unresolved = true;
        }
    }

    // Only runs equal in start, count and physical cluster collapse into one; runs that overlap
    // but differ stay, ordered by logical start.
    var merged = allRuns
        .GroupBy(r => (r.LogicalClusterStart, r.ClusterCount, r.PhysicalClusterStart))
        .Select(g => g.First())
        .OrderBy(r => r.LogicalClusterStart)
        .ToList();

    // For example, a size of 10,000 with 4096-byte clusters needs 3 clusters, so runs covering
    // only clusters 0 and 1 mark the result unresolved.
    if (!HasCompleteLogicalCoverage(merged, realSize, geometry.ClusterSize))
    {
        unresolved = true;
    }

    return new AttributeListResolution(realSize, merged, compressed, encrypted, sparse, unresolved);
}

/// <summary>
/// Entry layout: type at 0, entry length at 4, name length at 6, starting VCN at 8, file reference
/// at 16 and instance at 24, at least 0x1A bytes. Parsing stops at the end marker, at type zero, or
/// at an entry length that is too small or runs past the buffer, and returns the entries read so
/// far.
/// </summary>
private static List<AttributeListEntry> ParseAttributeListEntries(ReadOnlySpan<byte> bytes)
{
    var entries = new List<AttributeListEntry>();
    var offset = 0;
    while (offset + 0x1A <= bytes.Length)
    {
        var type = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        if (type == AttributeEnd || type == 0)
        {
            break;
        }

        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 4, 2));
        if (recordLength < 0x1A || offset + recordLength > bytes.Length)
        {
            break;
        }

        var nameLength = bytes[offset + 6];
        var lowestVcn = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset + 8, 8));
        var fileReference = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset + 16, 8));
        var instance = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 24, 2));
        var recordNumber = (long)(fileReference & 0xFFFF_FFFFFFFFUL);

        entries.Add(new AttributeListEntry(type, nameLength, lowestVcn, recordNumber, instance));
        offset += recordLength;
    }

    return entries;
}

/// <summary>
/// Searches an extension record for the non-resident unnamed data attribute whose instance at +14
/// and starting VCN both match the list entry. It returns that attribute's size, runs and flags, or
/// null when nothing matches or the run offset is out of range.
/// </summary>
private static DataAttributeFragment? ParseDataAttributeFragment(byte[] record, ushort expectedInstance, long expectedLowestVcn)
{
    int offset = ReadUInt16(record, 20);
    while (offset + 16 <= record.Length)
    {
        var type = ReadUInt32(record, offset);
        if (type == AttributeEnd)
        {
            break;
        }

        var length = checked((int)ReadUInt32(record, offset + 4));
        if (length < 16 || offset + length > record.Length)
        {
            break;
        }

        var nonResident = record[offset + 8] != 0;
        var nameLength = record[offset + 9];
        var instance = ReadUInt16(record, offset + 14);
        if (type == AttrData && nameLength == 0 && nonResident && length >= 64)
        {
            var lowestVcn = ReadInt64(record, offset + 16);
            if (instance == expectedInstance && lowestVcn == expectedLowestVcn)
            {
                var attributeFlags = ReadUInt16(record, offset + 12);
                var runOffset = ReadUInt16(record, offset + 32);
                var realSize = Math.Max(0, ReadInt64(record, offset + 48));
                if (runOffset <= 0 || runOffset >= length)
                {
                    return null;
                }

                var runs = ParseRunList(record.AsSpan(offset + runOffset, length - runOffset), lowestVcn);
                return new DataAttributeFragment(
                    realSize,
                    runs,
                    IsCompressed: (attributeFlags & 0x0001) != 0,
                    IsEncrypted: (attributeFlags & 0x4000) != 0,
                    IsSparse: (attributeFlags & 0x8000) != 0);
            }
        }

        offset += length;
    }

    return null;
}

/// <summary>
/// Checks that the runs, taken by logical start, cover clusters 0 up to ceil(realSize /
/// clusterSize) - 1 without a gap. Runs (0,2) and (2,1) reach 3 clusters and pass for a 3-cluster
/// size, while (0,2) and (3,1) leave cluster 2 uncovered and fail. A size of zero or less counts as
/// covered.
/// </summary>
private static bool HasCompleteLogicalCoverage(IReadOnlyList<DataRun> runs, long realSize, int clusterSize)
{
    if (realSize <= 0)
    {
        return true;
    }

    if (clusterSize <= 0)
    {
        return false;
    }

    if (runs.Count == 0)
    {
        return false;
    }

    var requiredClusters = realSize / clusterSize;
    if (realSize % clusterSize != 0)
    {
        requiredClusters++;
    }

    var next = 0L;
    foreach (var run in runs.OrderBy(r => r.LogicalClusterStart))
    {
        if (run.ClusterCount <= 0)
        {
            return false;
        }

        // This catches a gap, including a first run that starts above cluster 0.
        if (run.LogicalClusterStart > next)
        {
            return false;
        }

        // An overlapping run adds only its uncovered tail, and a run already fully covered is
        // skipped.
        if (run.LogicalClusterStart < next)
        {
            var overlap = next - run.LogicalClusterStart;
            if (overlap >= run.ClusterCount)
            {
                continue;
            }

            next += run.ClusterCount - overlap;
        }
        else
        {
            next += run.ClusterCount;
        }

        if (next >= requiredClusters)
        {
            return true;
        }
    }

    return next >= requiredClusters;
}

/// <summary>
/// Ranks namespace byte 1 highest, then 3, then 0, then 2, and any other value lowest. It returns
/// true only when the candidate strictly outranks the current name.
/// </summary>
private static bool IsPreferredNamespace(byte candidate, byte current)
{
    int Rank(byte ns) => ns switch
    {
        1 => 4,
        3 => 3,
        0 => 2,
        2 => 1,
        _ => 0
    };
    return Rank(candidate) > Rank(current);
}
/// <summary>
/// Climbs parent links through the node map and pushes each name on a stack, so the names come out
/// root first. It stops at record numbers 5 or below, after 128 steps, on a record already visited,
/// or on a missing parent, and still builds the path from what it has. Example: parent 40 named
/// "docs" whose parent is 5, with driveRoot "C:\" and name "a.txt", gives "C:\docs\a.txt".
/// </summary>
private static string BuildPath(long parentRecord, string name, IReadOnlyDictionary<long, FileNameNode> nodes, string driveRoot)
{
var parts = new Stack<string>();
var seen = new HashSet<long>();
var current = parentRecord;
var guard = 0;

    while (current > 5 && guard++ < 128 && seen.Add(current) && nodes.TryGetValue(current, out var parent))
    {
        if (!string.IsNullOrWhiteSpace(parent.Name) && parent.Name is not "." and not "..")
        {
            parts.Push(parent.Name);
        }

        current = parent.ParentRecordNumber;
    }

    var prefix = driveRoot.TrimEnd('\\') + "\\";
    return parts.Count == 0 ? prefix + name : prefix + string.Join('\\', parts) + "\\" + name;
}

private static byte[] PrepareFileRecord(byte[] raw)
{
    if (!TryPrepareFileRecord(raw, out var prepared))
    {
        throw new InvalidDataException("Registro MFT inválido.");
    }
    return prepared;
}

/// <summary>
/// Works on a clone, so the caller's buffer is never changed. The update sequence array offset is
/// at byte 4 and its count at byte 6. The first element is the check value, and element i replaces
/// the two bytes that end block i. With count 3 on a 1024-byte record, offsets 510 and 1022 are
/// checked and patched.
/// </summary>
private static bool TryPrepareFileRecord(byte[] raw, out byte[] record)
{
    record = Array.Empty<byte>();
    if (raw.Length < 48 || ReadUInt32(raw, 0) != FileSignature)
    {
        return false;
    }

    var prepared = (byte[])raw.Clone();
    var usaOffset = ReadUInt16(prepared, 4);
    var usaCount = ReadUInt16(prepared, 6);
    // A count below 2 leaves no block to patch, and an array that runs past the buffer cannot be
    // read.
    if (usaCount < 2 || usaOffset + usaCount * 2 > prepared.Length)
    {
        return false;
    }

    var updateSequenceNumber = ReadUInt16(prepared, usaOffset);
    for (var i = 1; i < usaCount; i++)
    {
        // El paso de la corrección (fixup) es siempre de 512 bytes, sea cual sea el tamaño de sector.
        var sectorEnd = i * UpdateSequenceStride - 2;
        if (sectorEnd < 0 || sectorEnd + 2 > prepared.Length)
        {
            return false;
        }
        // If any block's last two bytes differ from the check value, the whole record fails.
        if (ReadUInt16(prepared, sectorEnd) != updateSequenceNumber)
        {
            return false;
        }
        var replacement = ReadUInt16(prepared, usaOffset + i * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(prepared.AsSpan(sectorEnd, 2), replacement);
    }

    record = prepared;
    return true;
}

/// <summary>
/// Zero, negative and out-of-range file times become null instead of throwing.
/// </summary>
private static DateTime? FileTimeToUtc(long value)
{
    if (value <= 0)
    {
        return null;
    }
    try
    {
        return DateTime.FromFileTimeUtc(value);
    }
    catch (ArgumentOutOfRangeException)
    {
        return null;
    }
}

/// <summary>
/// An out-of-range offset reads as 0 instead of throwing; the other fixed-width readers below do
/// the same.
/// </summary>
private static ushort ReadUInt16(byte[] data, int offset)
{
    if (offset < 0 || offset + 2 > data.Length)
    {
        return 0;
    }
    return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
}
private static uint ReadUInt32(byte[] data, int offset)
{
    if (offset < 0 || offset + 4 > data.Length)
    {
        return 0;
    }
    return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
}
private static long ReadInt64(byte[] data, int offset)
{
    if (offset < 0 || offset + 8 > data.Length)
    {
        return 0;
    }
    return BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset, 8));
}

private static ulong ReadUInt64(ReadOnlySpan<byte> data, int offset)
{
    if (offset < 0 || offset + 8 > data.Length) return 0;
    return BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset, 8));
}
private static long ReadInt64(ReadOnlySpan<byte> data, int offset)
{
    if (offset < 0 || offset + 8 > data.Length)
    {
        return 0;
    }
    return BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
}
/// <summary>
/// Assembles the bytes least significant first; ParseRunList limits the width to 8 bytes.
/// </summary>
private static ulong ReadUnsignedLittleEndian(ReadOnlySpan<byte> bytes)
{
    ulong value = 0;
    for (var i = 0; i < bytes.Length; i++)
    {
        value |= (ulong)bytes[i] << (8 * i);
    }
    return value;
}
/// <summary>
/// Sign-extends when the top bit of the last byte is set. For example, the single byte 0xF0 reads
/// as 240, and OR with -1L &lt;&lt; 8 gives -16. Eight-byte values already carry their sign.
/// </summary>
private static long ReadSignedLittleEndian(ReadOnlySpan<byte> bytes)
{
    if (bytes.Length == 0)
    {
        return 0;
    }
    long value = 0;
    for (var i = 0; i < bytes.Length; i++)
    {
        value |= (long)bytes[i] << (8 * i);
    }
    if ((bytes[^1] & 0x80) != 0 && bytes.Length < 8)
    {
        value |= -1L << (bytes.Length * 8);
    }
    return value;
}

private sealed record NtfsGeometry(int ClusterSize, long MftCluster, int FileRecordSize);

private sealed record MftDataInfo(long RealSize, List<DataRun> Runs);

/// <summary>
/// A null PhysicalClusterStart marks a run with no offset field; ReadMftBytes fills its bytes with
/// zeros.
/// </summary>
private sealed record DataRun(long LogicalClusterStart, long ClusterCount, long? PhysicalClusterStart);

private sealed record FileNameNode(string Name, long ParentRecordNumber);

private sealed record FileNameMetadata(string Name, long ParentRecordNumber, long RealSize, DateTime? ModifiedUtc, byte Namespace);

/// <summary>
/// A resident list has ResidentBytes with empty runs, and a non-resident list has null bytes with
/// RealSize and runs.
/// </summary>
private sealed record AttributeListInfo(
    byte[]? ResidentBytes,
    long RealSize,
    List<DataRun> Runs);

private sealed record AttributeListEntry(
    uint Type,
    byte NameLength,
    long LowestVcn,
    long RecordNumber,
    ushort Instance);

private sealed record DataAttributeFragment(long RealSize, List<DataRun> Runs, bool IsCompressed, bool IsEncrypted, bool IsSparse);

/// <summary>
/// Returned by every exit of ResolveAttributeListData; its last flag tells whether any fragment or
/// cluster range stayed unresolved.
/// </summary>
private sealed record AttributeListResolution(
    long SizeBytes,
    List<DataRun> DataRuns,
    bool IsCompressed,
    bool IsEncrypted,
    bool IsSparse,
    bool HasUnresolvedDataReferences);

private sealed record RecordMetadata(
    long RecordNumber,
    string Name,
    long ParentRecordNumber,
    long SizeBytes,
    DateTime? ModifiedUtc,
    bool IsInUse,
    bool IsDirectory,
    bool HasResidentData,
    byte[]? ResidentData,
    List<DataRun> DataRuns,
    bool IsCompressed,
    bool IsEncrypted,
    bool IsSparse,
    AttributeListInfo? AttributeList);
}
