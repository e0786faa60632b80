/*
 * Checks whether a recovered file on disk matches the deleted entry it came from. Validate first
 * checks that the file exists, then compares its length with the declared size, runs a
 * format-specific structural check chosen by extension, and computes a SHA-256 of the whole file.
 * Each structural check opens its own read-only stream and walks the format's length-prefixed
 * records with bounds checks, so a truncated or padded file fails. ValidateStructure turns read
 * and format exceptions into a failed check.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.IO.Compression;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Estricto estructuralmente por diseño: ante una firma o tamaño dudosos declaramos el
/// archivo ilegible antes que ofrecer un ZIP, MP4 o PDF incompleto como recuperado.
/// </summary>
public static partial class RecoveredFileValidationService
{
    /// <summary>
    /// The result's first flag reflects only the size match. The second flag is the structural
    /// verdict, or null when the extension has no validator. Structure and hash are still computed
    /// when the size differs, so a size mismatch still reports both.
    /// </summary>
    public static RecoveryValidationResult Validate(string filePath, DeletedFileEntry source)
    {
        var outputFile = new FileInfo(filePath);
        // Negative declared sizes are clamped to zero, so an empty output file counts as matching
        // them.
        var expectedSize = Math.Max(0, source.SizeBytes);
        var sizeMatches = outputFile.Exists && outputFile.Length == expectedSize;

        // Existence is checked before hashing or structural reads, because OpenRead on a missing
        // path would throw.
        if (!outputFile.Exists)
            return new RecoveryValidationResult(false, false, "El archivo recuperado no existe en el destino.", null);

        var extension = source.Extension.ToLowerInvariant();
        var structuralPassed = ValidateStructure(filePath, extension);
        // Hashing runs outside ValidateStructure's try block, so I/O errors raised here reach the
        // caller.
        var sha256 = ComputeSha256(filePath);

        if (!sizeMatches)
            return new RecoveryValidationResult(
                false,
                structuralPassed,
                $"Tamaño distinto: esperado {expectedSize:N0} bytes, obtenido {outputFile.Length:N0} bytes.",
                sha256);

        if (structuralPassed is null)
            return new RecoveryValidationResult(
                true,
                null,
                "Tamaño correcto. El formato no tiene validación estructural configurada para esta versión.",
                sha256);

        return structuralPassed.Value
            ? new RecoveryValidationResult(true, true, "Tamaño y estructura interna del archivo válidos.", sha256)
            : new RecoveryValidationResult(
                true,
                false,
                "El tamaño coincide, pero la estructura interna del archivo no supera la validación.",
                sha256);
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Expects the extension already lowercased with its dot. Any extension not listed yields null,
    /// meaning "not checked" rather than "invalid". Only the caught exception types become false;
    /// any other exception propagates.
    /// </summary>
    private static bool? ValidateStructure(string filePath, string extension)
    {
        try
        {
            return extension switch
            {
                ".jpg" or ".jpeg" => ValidateJpeg(filePath),
                ".png" => ValidatePng(filePath),
                ".pdf" => ValidatePdf(filePath),
                ".zip" => ValidateZipContainer(filePath, requiredEntry: null),
                ".docx" => ValidateZipContainer(filePath, "word/document.xml"),
                ".xlsx" => ValidateZipContainer(filePath, "xl/workbook.xml"),
                ".pptx" => ValidateZipContainer(filePath, "ppt/presentation.xml"),
                ".gif" => ValidateGif(filePath),
                ".bmp" => ValidateBmp(filePath),
                ".mp3" => ValidateMp3(filePath),
                ".mp4" or ".mov" => ValidateIsoBaseMedia(filePath),
                _ => null
            };
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Scans the file byte by byte and uses previousByte to detect the 0xFF that starts a marker. A
    /// valid file needs at least one frame header (SOF) and one scan (SOS), and must end with EOI
    /// at the last byte. Reaching end of stream without EOI fails.
    /// </summary>
    private static bool ValidateJpeg(string filePath)
    {
        using var fs = OpenRead(filePath);
        if (fs.Length < 4 || fs.ReadByte() != 0xFF || fs.ReadByte() != 0xD8)
            return false;

        var hasFrameHeader = false;
        var hasScan = false;
        var previousByte = -1;

        while (fs.ReadByte() is >= 0 and var value)
        {
            if (previousByte != 0xFF)
            {
                previousByte = value;
                continue;
            }

            if (value == 0xD9) // EOI: exige que no queden bytes pendientes en el archivo.
                return hasFrameHeader && hasScan && fs.Position == fs.Length;

            // Once a scan has started, 0xFF 0x00 is a stuffed data byte, not a marker.
            if (hasScan && value == 0x00)
            {
                previousByte = value;
                continue;
            }

            if (value is >= 0xD0 and <= 0xD7) // RST en entropía
            {
                previousByte = value;
                continue;
            }

            if (value == 0xDA) // Start of Scan: los datos codificados se recorren por marcadores.
            {
                // Only the SOS header is skipped by its length. The entropy-coded bytes that
                // follow are scanned for the next marker.
                if (!SkipJpegSegment(fs))
                    return false;
                hasScan = true;
                previousByte = -1;
                continue;
            }

            // SOF marker codes, excluding C4, C8 and CC.
            if (value is >= 0xC0 and <= 0xC3 or >= 0xC5 and <= 0xC7 or >= 0xC9 and <= 0xCB or >= 0xCD and <= 0xCF)
            {
                if (!SkipJpegSegment(fs))
                    return false;
                hasFrameHeader = true;
                previousByte = -1;
                continue;
            }

            if (value is 0x01 or 0xD8 or >= 0xD0 and <= 0xD7)
            {
                previousByte = value;
                continue;
            }

            // Before the first scan, any other marker's segment is skipped by its length. After a
            // scan, such markers are not skipped, and their bytes are scanned like coded data.
            if (!hasScan && value != 0xFF)
            {
                if (!SkipJpegSegment(fs))
                    return false;
                previousByte = -1;
                continue;
            }

            // A repeated 0xFF falls through here, so fill bytes keep the marker prefix alive.
            previousByte = value;
        }

        return false;
    }

    /// <summary>
    /// Call it with the stream just past the marker byte. The big-endian length counts its own two
    /// bytes, so a length of 0x0011 (17) advances 15 more bytes. A segment that would run past the
    /// end of the file fails.
    /// </summary>
    private static bool SkipJpegSegment(Stream stream)
    {
        var high = stream.ReadByte();
        var low = stream.ReadByte();
        if (high < 0 || low < 0)
            return false;

        var length = (high << 8) | low;
        if (length < 2)
            return false;

        var nextPosition = stream.Position + length - 2L;
        if (nextPosition > stream.Length)
            return false;

        stream.Position = nextPosition;
        return true;
    }

    private static bool ValidatePng(string filePath)
    {
        const int ChunkTypeLength = 4;
        const int CrcLength = 4;

        using var fs = OpenRead(filePath);

        Span<byte> signature = stackalloc byte[8];
        ReadOnlySpan<byte> pngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        if (fs.Read(signature) != signature.Length || !signature.SequenceEqual(pngSignature))
            return false;

        var first = true;
        var sawImageData = false;
        var sawEnd = false;
        Span<byte> typeBytes = stackalloc byte[ChunkTypeLength];
        Span<byte> crcBytes = stackalloc byte[CrcLength];

        // PNG real: cada chunk es longitud (4B), tipo (4B), datos y CRC32 entero
        // sobre tipo + datos.
        const int CopyBufferSize = 65536;
        var buffer = new byte[CopyBufferSize];

        // 12 bytes is the smallest possible chunk: length, type and CRC with no data.
        while (fs.Position + 12 <= fs.Length)
        {
            var dataLength = ReadUInt32BigEndian(fs);
            // A length above int.MaxValue is rejected, as is a chunk whose data and CRC would
            // extend past the end of the file.
            if (dataLength > int.MaxValue || fs.Position + ChunkTypeLength + dataLength + CrcLength > fs.Length)
                return false;

            if (fs.Read(typeBytes) != typeBytes.Length)
                return false;
            var type = System.Text.Encoding.ASCII.GetString(typeBytes);

            // El CRC se calcula mientras se lee cada chunk de forma incremental.
            var crc = Crc32Start();
            crc = Crc32Update(crc, typeBytes);

            var remaining = dataLength;
            byte[]? header = type == "IHDR" ? new byte[13] : null;
            var headerRead = 0;
            // Streams chunk data in buffer-sized pieces, so large IDAT chunks are never held
            // whole. For IHDR it also copies the first 13 bytes out for the width and height
            // check.
            while (remaining > 0)
            {
                var toRead = (int)Math.Min((uint)buffer.Length, remaining);
                var bytesRead = fs.Read(buffer, 0, toRead);
                if (bytesRead <= 0)
                    return false;

                crc = Crc32Update(crc, buffer.AsSpan(0, bytesRead));
                if (header is not null)
                {
                    var toCopy = Math.Min(bytesRead, header.Length - headerRead);
                    buffer.AsSpan(0, toCopy).CopyTo(header.AsSpan(headerRead));
                    headerRead += toCopy;
                }

                remaining -= (uint)bytesRead;
            }

            if (fs.Read(crcBytes) != crcBytes.Length)
                return false;
            var expectedCrc = ReadUInt32BigEndian(crcBytes);
            if (Crc32Finish(crc) != expectedCrc)
                return false;

            // The first chunk must be a 13-byte IHDR with nonzero width and height. Any later IHDR
            // rejects the file.
            if (first)
            {
                if (type != "IHDR" || dataLength != 13 || header is null)
                    return false;
                var width = ReadUInt32BigEndian(header.AsSpan(0, 4));
                var height = ReadUInt32BigEndian(header.AsSpan(4, 4));
                if (width == 0 || height == 0)
                    return false;
            }
            else if (type == "IHDR")
            {
                return false;
            }

            if (type == "IDAT")
                sawImageData = true;

            // IEND must be empty and come after at least one IDAT. Stopping here lets the final
            // check reject any bytes after IEND.
            if (type == "IEND")
            {
                if (dataLength != 0 || !sawImageData)
                    return false;

                sawEnd = true;
                break;
            }

            first = false;
        }

        // If fewer than 12 bytes remain before an IEND is seen, the loop exits and sawEnd stays
        // false.
        return sawEnd && fs.Position == fs.Length;
    }

    private static bool ValidatePdf(string filePath)
    {
        using var fs = OpenRead(filePath);
        if (fs.Length < 16)
            return false;

        var header = new byte[Math.Min(16, (int)fs.Length)];
        if (fs.Read(header, 0, header.Length) < 5 || !StartsWithAscii(header, "%PDF-"))
            return false;

        // Only the last 64 KiB (or the whole file, if smaller) is searched for the trailer.
        const int TailLength = 65536;
        fs.Position = fs.Length - Math.Min(TailLength, fs.Length);
        var tail = new byte[Math.Min(TailLength, fs.Length)];
        var tailRead = fs.Read(tail, 0, tail.Length);
        var tailText = System.Text.Encoding.ASCII.GetString(tail, 0, tailRead);

        // Uses the last %%EOF. Only spaces, tabs, CR, LF or NUL may follow it.
        var eofMarker = tailText.LastIndexOf("%%EOF", StringComparison.Ordinal);
        if (eofMarker < 0)
            return false;

        for (var offset = eofMarker + "%%EOF".Length; offset < tailText.Length; offset++)
        {
            var c = tailText[offset];
            if (c is not (' ' or '\t' or '\r' or '\n' or '\0'))
                return false;
        }

        // Searches backward from %%EOF, so the startxref found is the one closest to the final
        // %%EOF.
        var startXref = tailText.LastIndexOf("startxref", eofMarker, StringComparison.Ordinal);
        if (startXref < 0)
            return false;

        var cursor = startXref + "startxref".Length;
        while (cursor < eofMarker && char.IsWhiteSpace(tailText[cursor]))
            cursor++;

        var numberStart = cursor;
        while (cursor < eofMarker && char.IsDigit(tailText[cursor]))
            cursor++;

        if (cursor == numberStart || !long.TryParse(tailText[numberStart..cursor], out var xrefOffset))
            return false;

        // The offset must lie inside the file. At most 64 bytes there are read, and leading
        // whitespace is trimmed before the check.
        if (xrefOffset < 0 || xrefOffset >= fs.Length)
            return false;

        fs.Position = xrefOffset;
        var lookahead = new byte[Math.Min(64L, fs.Length - xrefOffset)];
        var lookaheadRead = fs.Read(lookahead, 0, lookahead.Length);
        var lookaheadText = System.Text.Encoding.ASCII.GetString(lookahead, 0, lookaheadRead)
            .TrimStart();
        return lookaheadText.StartsWith("xref", StringComparison.Ordinal)
               || LooksLikePdfObjectHeader(lookaheadText);
    }

    /// <summary>
    /// Accepts an object number, optional whitespace, a generation number, optional whitespace,
    /// then "obj". "12 0 obj" passes. "12 obj" fails because the generation digits are missing.
    /// </summary>
    private static bool LooksLikePdfObjectHeader(string text)
    {
        // "12 0 obj": cross-reference stream.
        var index = 0;
        while (index < text.Length && char.IsDigit(text[index]))
            index++;
        if (index == 0)
            return false;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
            index++;
        var generationStart = index;
        while (index < text.Length && char.IsDigit(text[index]))
            index++;
        if (index == generationStart)
            return false;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
            index++;
        return text.AsSpan(index).StartsWith("obj", StringComparison.Ordinal);
    }

    private static bool ValidateZipContainer(string filePath, string? requiredEntry)
    {
        using var fs = OpenRead(filePath);
        // A stream that is not a readable ZIP makes the ZipArchive constructor throw, which
        // ValidateStructure reports as false.
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);

        // Un ZIP sin directorio central no puede considerarse un contenedor íntegro.
        if (archive.Entries.Count == 0 && fs.Length > 22)
            return false;

        // Office formats also need [Content_Types].xml. Both it and the format's main part must
        // exist and be non-empty.
        if (requiredEntry is not null)
        {
            var contentTypes = archive.GetEntry("[Content_Types].xml");
            var required = archive.GetEntry(requiredEntry);
            if (contentTypes is null || required is null || contentTypes.Length == 0 || required.Length == 0)
                return false;
        }

        // Cada entry debe expandirse exactamente hasta su tamaño declarado; si no,
        // el ZIP tiene una cola incompleta y no debe declararse recuperado.
        const int CopyBufferSize = 65536;
        var buffer = new byte[CopyBufferSize];

        foreach (var entry in archive.Entries)
        {
            // Any entry name containing ".." fails the whole archive.
            if (entry.FullName.Contains("..", StringComparison.Ordinal))
                return false;
            if (entry.Length < 0 || entry.CompressedLength < 0)
                return false;

            using var entryStream = entry.Open();
            long expandedBytes = 0;
            int bytesRead;
            // Each entry is fully decompressed and its bytes counted. The check stops as soon as
            // the count exceeds the declared Length, and also fails if it ends short of it.
            while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                expandedBytes += bytesRead;
                if (expandedBytes > entry.Length)
                    return false;
            }
            if (expandedBytes != entry.Length)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Skips length-prefixed sub-blocks until a zero-length terminator. For bytes 03 x y z 00, it
    /// skips three bytes and then returns true at the 00. Running out of data fails.
    /// </summary>
    private static bool SkipGifSubBlocks(Stream stream)
    {
        while (true)
        {
            var blockLength = stream.ReadByte();
            if (blockLength < 0)
                return false;
            if (blockLength == 0)
                return true;
            if (!SkipBytes(stream, blockLength))
                return false;
        }
    }

    private static bool ValidateBmp(string filePath)
    {
        using var fs = OpenRead(filePath);
        Span<byte> header = stackalloc byte[26];
        // Needs all 26 header bytes and the "BM" signature.
        if (fs.Read(header) != header.Length || header[0] != 0x42 || header[1] != 0x4D)
            return false;

        // The fields are read with BitConverter in the host's byte order.
        var fileSize = BitConverter.ToUInt32(header[2..6]);
        var dataOffset = BitConverter.ToUInt32(header[10..14]);
        var dibHeaderSize = BitConverter.ToUInt32(header[14..18]);

        // El tamaño declarado en la cabecera debe coincidir exactamente con el del archivo.
        return fileSize == fs.Length && dataOffset >= 14 + dibHeaderSize && dataOffset < fs.Length &&
               dibHeaderSize is >= 12 and <= 124;
    }

    /// <summary>
    /// Returns 0 for anything that is not a valid MPEG Layer III frame header. Otherwise it
    /// computes the frame length in bytes. For MPEG-1 at 128 kbps and 44100 Hz, 144 × 128000 /
    /// 44100 = 417, or 418 with padding. MPEG-2 and 2.5 halve and quarter the sample rate and use
    /// the factor 72.
    /// </summary>
    private static int GetMp3FrameLength(ReadOnlySpan<byte> h)
    {
        if (h.Length < 4 || h[0] != 0xFF || (h[1] & 0xE0) != 0xE0)
            return 0;
        var version = (h[1] >> 3) & 0x3; // 0=2.5 1=rsv 2=2 3=1
        var layer = (h[1] >> 1) & 0x3;   // 0=rsv 1=III 2=II 3=I
        var bitrateIdx = (h[2] >> 4) & 0xF;
        var sampleIdx = (h[2] >> 2) & 0x3;
        var padding = (h[2] >> 1) & 0x1;
        if (version == 1 || layer != 1 || bitrateIdx == 0 || bitrateIdx == 15 || sampleIdx == 3)
            return 0;
        int[] v1L3 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
        int[] v2L3 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0];
        int[] sampleRates = [44100, 48000, 32000];
        var mpeg1 = version == 3;
        var sampleRate = sampleRates[sampleIdx];
        if (version == 2)
            sampleRate /= 2;
        if (version == 0)
            sampleRate /= 4;
        var bitrate = (mpeg1 ? v1L3[bitrateIdx] : v2L3[bitrateIdx]) * 1000;
        return mpeg1
            ? 144 * bitrate / sampleRate + padding
            : 72 * bitrate / sampleRate + padding;
    }

    /// <summary>
    /// Walks the top-level boxes. The first box must be ftyp, a moov or mdat box must appear, and
    /// the boxes must end exactly at end of file.
    /// </summary>
    private static bool ValidateIsoBaseMedia(string filePath)
    {
        using var fs = OpenRead(filePath);
        if (fs.Length < 16)
            return false;

        var hasFileType = false;
        var hasMovieOrData = false;
        Span<byte> headerBuffer = stackalloc byte[16];

        while (fs.Position + 8 <= fs.Length)
        {
            var start = fs.Position;
            if (fs.Read(headerBuffer[..8]) != 8)
                return false;

            ulong size = BinaryPrimitives.ReadUInt32BigEndian(headerBuffer[..4]);
            var type = System.Text.Encoding.ASCII.GetString(headerBuffer.Slice(4, 4));
            var headerLength = 8;

            // A size of 1 means a 64-bit size follows, giving a 16-byte header. A size of 0 means
            // the box runs to end of file.
            if (size == 1)
            {
                if (fs.Read(headerBuffer[..8]) != 8)
                    return false;
                size = BinaryPrimitives.ReadUInt64BigEndian(headerBuffer[..8]);
                headerLength = 16;
            }
            else if (size == 0)
            {
                size = (ulong)(fs.Length - start);
            }

            // The size must cover at least the header and must not reach past the end of the file.
            if (size < (ulong)headerLength || size > (ulong)(fs.Length - start))
                return false;

            // Un archivo recortado por el final conserva un átomo inicial válido pero
            // pierde moov/mdat.
            if (start == 0 && type != "ftyp")
                return false;
            if (type == "ftyp")
                hasFileType = true;
            if (type is "moov" or "mdat")
                hasMovieOrData = true;

            // Jumps to the next box. For example, a 24-byte ftyp at offset 0 puts the next header
            // at 24.
            fs.Position = start + (long)size;
        }

        // When 1 to 7 bytes are left over, the loop exits before reaching them, and this position
        // check fails.
        return hasFileType && hasMovieOrData && fs.Position == fs.Length;
    }

    /// <summary>
    /// Moves forward only if the target stays within the stream. Negative counts fail.
    /// </summary>
    private static bool SkipBytes(Stream stream, long count)
    {
        if (count < 0 || stream.Position + count > stream.Length)
            return false;

        stream.Position += count;
        return true;
    }

    /// <summary>
    /// Opens read-only and lets other readers share the file, using a 64 KiB buffer and a
    /// sequential-scan hint.
    /// </summary>
    private static FileStream OpenRead(string filePath) =>
        new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);

    /// <summary>
    /// Throws EndOfStreamException on a short read, which ValidateStructure turns into false.
    /// </summary>
    private static uint ReadUInt32BigEndian(Stream stream)
    {
        Span<byte> value = stackalloc byte[4];
        if (stream.Read(value) != value.Length)
            throw new EndOfStreamException();

        return ReadUInt32BigEndian(value);
    }

    /// <summary>
    /// Assumes at least four bytes and combines them most significant first.
    /// </summary>
    private static uint ReadUInt32BigEndian(ReadOnlySpan<byte> data) =>
        ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];

    private static bool StartsWith(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature) =>
        data.Length >= signature.Length && data[..signature.Length].SequenceEqual(signature);

    private static bool StartsWithAscii(ReadOnlySpan<byte> data, string value) =>
        StartsWith(data, System.Text.Encoding.ASCII.GetBytes(value));

    private static uint Crc32Start() => 0xFFFFFFFFu;

    private static uint Crc32Finish(uint crc) => ~crc;

    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial used by PNG. It starts from Crc32Start and is
    /// finished with Crc32Finish's inversion.
    /// </summary>
    private static uint Crc32Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var dataByte in data)
        {
            crc ^= dataByte;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return crc;
    }
}
