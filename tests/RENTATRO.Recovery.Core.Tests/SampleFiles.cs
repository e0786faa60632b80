/*
 * Builds small files byte by byte in PNG, JPEG, ZIP, GIF, BMP, MP3, PDF and MP4 formats. Deep
 * scans must carve them and recovery must reproduce them exactly. Only the ZIP comes from a
 * library; the PNG chunks get real CRCs from the local Crc32.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace RENTATRO.Recovery.Core.Tests;

/// <summary>
/// Archivos mínimos y válidos de cada formato, escritos byte a byte.
/// </summary>
internal static class SampleFiles
{
    public static byte[] Png()
    {
        var output = new List<byte> { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
        // IHDR for a 1×1 image with bit depth 8 and colour type 0.
        AddPngChunk(output, "IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0]);
        AddPngChunk(output, "IDAT", [0x78, 0x9C, 0x63, 0x60, 0x00, 0x00, 0x00, 0x02, 0x00, 0x01]);
        AddPngChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// The APP1 payload holds the bytes FF D8 FF D9. A carver that stopped at the first end marker
    /// instead of following segment lengths would cut the file short.
    /// </summary>
    public static byte[] Jpeg() =>
    [
        0xFF, 0xD8,
        0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0,
        0xFF, 0xE1, 0x00, 0x0C, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, 0xFF, 0xD8, 0xFF, 0xD9,
        0xFF, 0xC0, 0x00, 0x0B, 8, 0, 1, 0, 1, 1, 1, 0x11, 0,
        0xFF, 0xDA, 0x00, 0x08, 1, 1, 0, 0, 0x3F, 0,
        0x12, 0x34, 0x56, 0x78,
        0xFF, 0xD9
    ];

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposal must come
        // before ToArray so that the central directory is written.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in entries.Length == 0 ? [("hola.txt", "Hola, mundo. Hola, mundo.")] : entries)
            {
                var entry = archive.CreateEntry(name);
                // A fixed timestamp keeps the ZIP bytes the same on every run.
                entry.LastWriteTime = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
                using var writer = new StreamWriter(entry.Open());
                writer.Write(content);
            }
        }
        return stream.ToArray();
    }

    public static byte[] Gif() =>
    [
        .. "GIF89a"u8, 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF,
        0x21, 0xF9, 4, 0, 0, 0, 0, 0,
        0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 0x01, 0,
        0x3B
    ];

    public static byte[] Bmp()
    {
        var bmp = new byte[58];
        "BM"u8.CopyTo(bmp);
        // Declared file size 58 and pixel data at 54, after the 14-byte file header and the
        // 40-byte info header. Width and height stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2), 58);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(14), 40);
        return bmp;
    }

    /// <summary>ID3v2 vacío y frames MPEG-1 Layer III de 128 kbps a 44,1 kHz (417 bytes cada uno).</summary>
    public static byte[] Mp3(bool id3v1 = false)
    {
        // ID3v2.3 header with zero flags and zero tag size, 10 bytes in all.
        var output = new List<byte>("ID3"u8.ToArray()) { 3, 0, 0, 0, 0, 0, 0 };
        for (var frame = 0; frame < 4; frame++)
        {
            // 144 × 128000 / 44100 = 417.96, cut to 417 with no padding. Four frames make 1668
            // bytes after the header.
            var bytes = new byte[417];
            bytes[0] = 0xFF;
            bytes[1] = 0xFB;
            bytes[2] = 0x90;
            output.AddRange(bytes);
        }
        if (id3v1)
        {
            var tag = new byte[128];
            "TAG"u8.CopyTo(tag);
            output.AddRange(tag);
        }
        return output.ToArray();
    }

    public static byte[] Pdf()
    {
        var body = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\n";
        // Since the text is ASCII, body.Length is the byte offset of "xref". Here it is 45, and it
        // is written after startxref.
        var xref = body.Length;
        return Encoding.ASCII.GetBytes(body + "xref\n0 2\ntrailer\n<< /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
    }

    public static byte[] Mp4() =>
    [
        0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 2, 0,
        0, 0, 0, 12, .. "mdat"u8, 1, 2, 3, 4
    ];

    private static void AddPngChunk(List<byte> output, string type, byte[] data)
    {
        // The CRC covers the type and the data, while the length field counts the data only.
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
        output.AddRange(length);
        output.AddRange(typed);
        output.AddRange(crc);
    }

    private static uint Crc32(byte[] data)
    {
        // Reflected CRC-32 with all-ones start and final inversion, as PNG chunks use.
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
