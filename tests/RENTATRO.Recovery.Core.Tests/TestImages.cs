/*
 * Writes tiny FAT32, exFAT and NTFS disk images and a sparse deep-scan image, each holding deleted
 * or hidden content at known places. It exposes those contents and offsets so tests can compare
 * exact bytes. The file system images are built in memory with little-endian writes at standard
 * boot-sector and directory-entry offsets, then saved in one write. The deep-scan image is written
 * in place through a FileStream.
 */
using System.Buffers.Binary;
using System.Text;

namespace RENTATRO.Recovery.Core.Tests;

/// <summary>
/// Imágenes de disco mínimas escritas byte a byte, con entradas eliminadas.
/// </summary>
internal static class TestImages
{
    public const int Sector = 512;

    /// <summary>Contenido del archivo FAT32 eliminado "Informe final.txt" (3 clusters fragmentados: 10, 11 y 20).</summary>
    public static readonly byte[] FatReport = Enumerable.Range(0, 1200).Select(i => (byte)('a' + i % 26)).ToArray();

    /// <summary>
    /// At 700 bytes, the exFAT file fills one 512-byte cluster and 188 bytes of the next.
    /// </summary>
    public static readonly byte[] ExFatData = Enumerable.Range(0, 700).Select(i => (byte)('A' + i % 26)).ToArray();

    public const long PngOffset = 4096;
    /// <summary>
    /// One MiB plus 7 puts the JPEG off any sector boundary.
    /// </summary>
    public const long JpegOffset = 1024 * 1024 + 7;
    /// <summary>
    /// 9 MiB + 100 lies past the 8 MiB mark, in the second scan block.
    /// </summary>
    public const long ZipOffset = 9L * 1024 * 1024 + 100;
    public const long DeepImageLength = 10L * 1024 * 1024;

    public static readonly byte[] NtfsLarge = Enumerable.Range(0, 1300).Select(i => (byte)(i % 251)).ToArray();

    /// <summary>
    /// FAT32: 512 bytes por cluster, FAT en el sector 32, datos en el sector 48, raíz en el cluster 2 y
    /// la carpeta DOCS en el 3. En DOCS, "Informe final.txt" eliminado con su LFN y su cadena FAT intacta,
    /// y "OLD.BIN" eliminado tras la LFN huérfana de "Notas.txt", con la cadena liberada y el cluster 31 ya
    /// asignado a otro archivo.
    /// </summary>
    public static void WriteFat32(string path)
    {
        var image = new byte[304 * Sector];
        var boot = image.AsSpan(0, Sector);
        Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot[3..]);
        // Bytes per sector, then 1 sector per cluster, 32 reserved sectors and 2 FATs. With 8
        // sectors per FAT, the data area starts at 32 + 2 × 8 = 48.
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], Sector);
        boot[13] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 32);
        boot[16] = 2;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[32..], 304);
        // FAT size in sectors at 36, and the root directory cluster at 44.
        BinaryPrimitives.WriteUInt32LittleEndian(boot[36..], 8);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[44..], 2);
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot[0x52..]);
        boot[510] = 0x55;
        boot[511] = 0xAA;

        // Only the first FAT copy is filled, with 4-byte entries from sector 32.
        void Fat(int cluster, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(32 * Sector + cluster * 4), value);
        // Data clusters are numbered from 2, so cluster n starts at sector 48 + n − 2. Cluster 10
        // starts at sector 56.
        Span<byte> Cluster(int cluster) => image.AsSpan((48 + cluster - 2) * Sector, Sector);
        Fat(0, 0x0FFFFFF8);
        Fat(1, 0x0FFFFFFF);
        Fat(2, 0x0FFFFFFF);
        Fat(3, 0x0FFFFFFF);
        // The report's chain 10 → 11 → 20 stays intact. Cluster 31 is marked as allocated
        // elsewhere, and cluster 30 stays free.
        Fat(10, 11);
        Fat(11, 20);
        Fat(20, 0x0FFFFFFF);
        Fat(31, 0x0FFFFFFF);

        // The root entry for DOCS has the directory attribute 0x10 and points to cluster 3.
        WriteShortEntry(Cluster(2), "DOCS       ", 0x10, 3, 0);

        var docs = Cluster(3);
        var shortName = Encoding.ASCII.GetBytes("INFORM~1TXT");
        byte checksum = 0;
        // The LFN checksum is taken over the 11-byte short name as it was before deletion, since
        // the written entry has 0xE5 in place of its first letter.
        foreach (var value in shortName)
            checksum = (byte)(((checksum & 1) << 7) + (checksum >> 1) + value);
        // 17 characters plus a terminator, padded with 0xFFFF to fill two 13-character parts.
        var longName = "Informe final.txt\0".PadRight(26, '\uFFFF');
        // Long-name parts come before the short entry in reverse order: part 2 (characters 13–25)
        // at offset 0 and part 1 at offset 32.
        for (var part = 2; part >= 1; part--)
            WriteDeletedLongEntry(docs.Slice((2 - part) * 32, 32), longName.Substring((part - 1) * 13, 13), checksum);
        WriteShortEntry(docs[64..], "\u00E5NFORM~1TXT", 0x20, 10, (uint)FatReport.Length);
        WriteDeletedLongEntry(docs[96..], "Notas.txt\0\uFFFF\uFFFF\uFFFF", 0x69); // 0x69: checksum de "NOTAS   TXT"
        WriteShortEntry(docs[128..], "\u00E5LD     BIN", 0x20, 30, 1000);

        // The 1200 bytes are split 512, 512 and 176 over clusters 10, 11 and 20.
        FatReport.AsSpan(0, 512).CopyTo(Cluster(10));
        FatReport.AsSpan(512, 512).CopyTo(Cluster(11));
        FatReport.AsSpan(1024).CopyTo(Cluster(20));
        File.WriteAllBytes(path, image);
    }

    /// <summary>Entrada LFN eliminada con 13 caracteres y el checksum de su nombre corto.</summary>
    private static void WriteDeletedLongEntry(Span<byte> entry, string chars, byte checksum)
    {
        // 0xE5 takes the place of the sequence byte, as in a deleted entry, and 0x0F is the LFN
        // attribute.
        entry[0] = 0xE5;
        entry[11] = 0x0F;
        entry[13] = checksum;
        for (var i = 0; i < 13; i++)
        {
            // The 13 UTF-16 characters sit in three runs: 5 from byte 1, 6 from byte 14 and 2 from
            // byte 28.
            var at = i < 5 ? 1 + i * 2 : i < 11 ? 14 + (i - 5) * 2 : 28 + (i - 11) * 2;
            BinaryPrimitives.WriteUInt16LittleEndian(entry[at..], chars[i]);
        }
    }

    /// <summary>
    /// exFAT: clusters de 512 bytes, FAT en el sector 24, heap en el sector 32, raíz en el cluster 2 con
    /// "datos.txt" eliminado (checksum correcto, contiguo en el cluster 10) y "roto.txt" (checksum erróneo).
    /// </summary>
    public static void WriteExFat(string path)
    {
        var image = new byte[232 * Sector];
        var boot = image.AsSpan(0, Sector);
        Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(boot[3..]);
        // FAT at sector 24 with length 8, cluster heap at 32, 200 clusters, root at cluster 2, and
        // a bytes-per-sector shift of 9 (512). The sectors-per-cluster shift at 109 stays 0, so a
        // cluster is one sector.
        BinaryPrimitives.WriteUInt32LittleEndian(boot[80..], 24);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[84..], 8);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[88..], 32);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[92..], 200);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[96..], 2);
        boot[108] = 9;
        boot[510] = 0x55;
        boot[511] = 0xAA;
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(24 * Sector + 2 * 4), 0xFFFFFFFF);

        var root = image.AsSpan(32 * Sector, Sector);
        WriteExFatSet(root, "datos.txt", 10, ExFatData.Length, validChecksum: true);
        // The second set starts 96 bytes later, after the three 32-byte entries of the first.
        WriteExFatSet(root[96..], "roto.txt", 12, 100, validChecksum: false);
        // Cluster 10 starts at heap sector 32 + 10 − 2 = 40.
        ExFatData.CopyTo(image.AsSpan((32 + 10 - 2) * Sector));
        File.WriteAllBytes(path, image);
    }

    /// <summary>
    /// NTFS: un sector por cluster, $MFT de 40 registros de 1 KiB en el cluster 16. El registro 30 es la
    /// carpeta "Fotos"; dentro, "nota.txt" (31, $DATA residente) y "grande.bin" (32, 3 clusters desde el 200)
    /// ya no están en uso. El registro 33 tiene una run list dañada.
    /// </summary>
    public static void WriteNtfs(string path, int bytesPerSector = Sector)
    {
        var image = new byte[256 * bytesPerSector];
        var boot = image.AsSpan(0, Sector);
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], (ushort)bytesPerSector);
        boot[13] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(boot[48..], 16);
        // Read as a signed byte, 0xF6 is −10, which means MFT records of 2^10 = 1024 bytes.
        boot[64] = 0xF6;
        boot[510] = 0x55;
        boot[511] = 0xAA;

        void Record(int number, ushort flags, string name, long parent, byte[]? attribute)
        {
            // Records sit 1024 bytes apart, starting at cluster 16, and each cluster is one
            // sector.
            var record = image.AsSpan(16 * bytesPerSector + number * 1024, 1024);
            Encoding.ASCII.GetBytes("FILE").CopyTo(record);
            // The update sequence array sits at 48 with 3 entries, and the first attribute at 56.
            // The flags use 1 for in use and 2 for a directory, so 0 marks a deleted file.
            BinaryPrimitives.WriteUInt16LittleEndian(record[4..], 48);
            BinaryPrimitives.WriteUInt16LittleEndian(record[6..], 3);
            BinaryPrimitives.WriteUInt16LittleEndian(record[20..], 56);
            BinaryPrimitives.WriteUInt16LittleEndian(record[22..], flags);
            // The $FILE_NAME value holds the parent reference at 0, a timestamp at 16, the name
            // length at 64, namespace 1 at 65 and the UTF-16 name from 66.
            var value = new byte[66 + name.Length * 2];
            BinaryPrimitives.WriteInt64LittleEndian(value, parent);
            BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(16), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
            value[64] = (byte)name.Length;
            value[65] = 1;
            Encoding.Unicode.GetBytes(name).CopyTo(value, 66);
            // The type 0xFFFFFFFF ends the attribute list.
            var attributes = NtfsResident(0x30, value).Concat(attribute ?? []).Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }).ToArray();
            attributes.CopyTo(record[56..]);
            BinaryPrimitives.WriteUInt16LittleEndian(record[48..], 1);
            // The last two bytes of each 512-byte stride are copied into the array and replaced
            // with sequence number 1. A reader must undo this to get the record back.
            for (var i = 1; i <= 2; i++)
            {
                record.Slice(i * Sector - 2, 2).CopyTo(record[(48 + i * 2)..]);
                BinaryPrimitives.WriteUInt16LittleEndian(record[(i * Sector - 2)..], 1);
            }
        }

        // Real size is 40 × 1024. Run header 0x11 gives a one-byte length of 80 and a one-byte
        // offset of 16.
        Record(0, 1, "$MFT", 5, NtfsNonResident([0x11, 80, 16, 0], 40 * 1024));
        Record(5, 3, ".", 5, null);
        Record(30, 3, "Fotos", 5, null);
        Record(31, 0, "nota.txt", 30, NtfsResident(0x80, "hola ntfs"u8.ToArray()));
        // Run header 0x21 gives a one-byte length of 3 and a two-byte offset of 200, and the final
        // 0 ends the run list.
        Record(32, 0, "grande.bin", 30, NtfsNonResident([0x21, 3, 200, 0, 0], NtfsLarge.Length));
        Record(33, 1, "roto.bin", 30, NtfsNonResident([0x9F, 1, 0], 1));
        NtfsLarge.CopyTo(image.AsSpan(200 * bytesPerSector));
        File.WriteAllBytes(path, image);
    }

    /// <summary>
    /// Imagen dispersa de 10 MiB (dos bloques del escaneo profundo) con un PNG, un JPEG y, en el segundo
    /// bloque, un ZIP, entre firmas falsas.
    /// </summary>
    public static void WriteDeepScan(string path)
    {
        using var stream = new FileStream(path, FileMode.Create);
        // The length is set first, so every byte not written below reads as zero.
        stream.SetLength(DeepImageLength);
        // Broken PNG, ZIP, JPEG and BMP signatures at offset 0; the scan must return none of them.
        byte[] noise = [0x89, (byte)'P', (byte)'N', 0, (byte)'P', (byte)'K', 3, 4, 0, 0, 0xFF, 0xD8, 0xFF, 0, (byte)'B', (byte)'M', 0, 0];
        foreach (var (offset, bytes) in new[] { (0L, noise), (PngOffset, SampleFiles.Png()), (JpegOffset, SampleFiles.Jpeg()), (ZipOffset, SampleFiles.Zip()) })
        {
            stream.Position = offset;
            stream.Write(bytes);
        }
    }

    private static void WriteShortEntry(Span<byte> entry, string name, byte attributes, uint cluster, uint size)
    {
        Encoding.Latin1.GetBytes(name).CopyTo(entry);
        entry[11] = attributes;
        // The first cluster is split, with the high 16 bits at 20 and the low 16 bits at 26. The
        // size goes at 28.
        BinaryPrimitives.WriteUInt16LittleEndian(entry[20..], (ushort)(cluster >> 16));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[26..], (ushort)cluster);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], size);
    }

    private static void WriteExFatSet(Span<byte> set, string name, uint cluster, long length, bool validChecksum)
    {
        // The entry types have the in-use bit cleared: 0x05 for the file, 0x40 for the stream
        // extension and 0x41 for the file name. Two secondary entries follow.
        set[0] = 0x05;
        set[1] = 2;
        set[4] = 0x20;
        set[32] = 0x40;
        // Flags 0x03 mean allocation possible and no FAT chain, so the data is stored
        // contiguously.
        set[33] = 0x03;
        set[35] = (byte)name.Length;
        // Valid data length at 40, first cluster at 52 and data length at 56.
        BinaryPrimitives.WriteInt64LittleEndian(set[40..], length);
        BinaryPrimitives.WriteUInt32LittleEndian(set[52..], cluster);
        BinaryPrimitives.WriteInt64LittleEndian(set[56..], length);
        set[64] = 0x41;
        Encoding.Unicode.GetBytes(name).CopyTo(set[66..]);
        ushort checksum = 0;
        // The checksum skips its own field at bytes 2–3 and counts each entry type with 0x80 set,
        // so it matches the set as it was while in use.
        for (var i = 0; i < 96; i++)
        {
            if (i is 2 or 3) continue;
            var value = i % 32 == 0 ? (byte)(set[i] | 0x80) : set[i];
            checksum = (ushort)(((checksum & 1) << 15) + (checksum >> 1) + value);
        }
        // Adding one gives roto.txt a checksum that does not match.
        BinaryPrimitives.WriteUInt16LittleEndian(set[2..], (ushort)(validChecksum ? checksum : checksum + 1));
    }

    private static byte[] NtfsResident(uint type, byte[] value)
    {
        // Length rounded up to a multiple of 8: a 9-byte value gives (24 + 9 + 7) / 8 × 8 = 40.
        var attribute = new byte[(24 + value.Length + 7) / 8 * 8];
        BinaryPrimitives.WriteUInt32LittleEndian(attribute, type);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(4), (uint)attribute.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(16), (uint)value.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(attribute.AsSpan(20), 24);
        value.CopyTo(attribute, 24);
        return attribute;
    }

    private static byte[] NtfsNonResident(byte[] runs, long realSize)
    {
        var attribute = new byte[(64 + runs.Length + 7) / 8 * 8];
        BinaryPrimitives.WriteUInt32LittleEndian(attribute, 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(4), (uint)attribute.Length);
        // Non-resident flag at 8, run list offset 64 at 32, and real size at 48.
        attribute[8] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(attribute.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(48), realSize);
        runs.CopyTo(attribute, 64);
        return attribute;
    }
}
