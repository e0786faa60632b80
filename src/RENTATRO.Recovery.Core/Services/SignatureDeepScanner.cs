/*
 * Scans a raw volume for the leading bytes of JPEG, PNG, PDF, ZIP, GIF, BMP and ID3-tagged MP3
 * data and turns each hit that passes structural checks into a DeletedFileEntry with a synthetic
 * name. The public ScanAsync builds a RawVolumeReader and defers to the internal overload, which
 * runs Scan on the thread pool. Scan reads 8 MB chunks with a 32-byte carry between them, and for
 * each confirmed signature calls TryCarve. TryCarve validates the header, finds the end with a
 * format-specific walk or terminator search, and re-validates. Scan also keeps the end of the last
 * accepted file so later hits inside it are ignored, throttles progress reports, and emits a
 * resumable checkpoint after every chunk.
 */
using System.Buffers;
using System.Diagnostics;
using RENTATRO.Recovery.Core.LowLevel;
using RENTATRO.Recovery.Core.Models;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Escaneo forense de firmas conocidas (JPEG/PNG/PDF/ZIP/GIF/BMP/MP3). Salida conservadora: candidatos
/// validados estructuralmente, sin inventar nombres ni asegurar recuperación completa.
/// </summary>
public static class SignatureDeepScanner
{
    /// <summary>
    /// Bytes requested per outer scan iteration; the last read of the volume is shorter.
    /// </summary>
    private const int ScanChunkSize = 8 * 1024 * 1024;
    /// <summary>
    /// Read size used while searching forward for a PDF/JPEG terminator or a ZIP end record.
    /// </summary>
    private const int SearchChunkSize = 2 * 1024 * 1024;
    /// <summary>
    /// Upper bound on one carved file: end searches stop at start plus this value, and BMP declared
    /// sizes above it are rejected.
    /// </summary>
    private const long MaxCarvedFileBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Tail of each scan buffer carried into the next one, and also subtracted from a resume
    /// offset. It is longer than the longest start signature (8 bytes, PNG), so a signature cut by
    /// a chunk boundary is seen whole in the next buffer.
    /// </summary>
    private const int SignatureOverlap = 32;
    /// <summary>
    /// The end-of-central-directory record has 22 fixed bytes plus a comment of up to 65535 bytes.
    /// FindZipEnd keeps this many bytes between reads so that a record whose comment ran past one
    /// read is examined again with the rest.
    /// </summary>
    private const int EndOfCentralDirectoryMaxLength = 22 + ushort.MaxValue;
    /// <summary>
    /// Minimum time between progress reports; the final chunk is reported regardless.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

    private static readonly byte[] JpegStart = [0xFF, 0xD8, 0xFF];
    /// <summary>
    /// JPEG end-of-image marker; the search for it starts at the start-of-scan segment, not at the
    /// header.
    /// </summary>
    private static readonly byte[] JpegEnd = [0xFF, 0xD9];
    private static readonly byte[] PngStart = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// IEND chunk type followed by its CRC; the PNG end is actually found by walking chunk lengths
    /// in FindPngEnd.
    /// </summary>
    private static readonly byte[] PngEnd = [(byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82];
    private static readonly byte[] PdfStart = [(byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-'];
    /// <summary>
    /// A carved PDF ends just after the first occurrence of this marker found after the header.
    /// </summary>
    private static readonly byte[] PdfEnd = [(byte)'%', (byte)'%', (byte)'E', (byte)'O', (byte)'F'];
    private static readonly byte[] ZipStart = [(byte)'P', (byte)'K', 0x03, 0x04];
    /// <summary>
    /// End-of-central-directory signature; FindZipEnd checks the record fields before accepting a
    /// match.
    /// </summary>
    private static readonly byte[] ZipEnd = [(byte)'P', (byte)'K', 0x05, 0x06];
    private static readonly byte[] Gif87Start = "GIF87a"u8.ToArray();
    private static readonly byte[] Gif89Start = "GIF89a"u8.ToArray();
    /// <summary>
    /// Only two bytes, so a BMP candidate depends on the header field checks in ValidateBmpStart
    /// and ValidateBmpHeader.
    /// </summary>
    private static readonly byte[] BmpStart = "BM"u8.ToArray();
    private static readonly byte[] Mp3Id3Start = "ID3"u8.ToArray();
    /// <summary>
    /// Set of possible first bytes (0xFF, 0x89, '%', 'P', 'G', 'B', 'I'; both GIF variants share
    /// 'G'). IndexOfAny uses it to jump over every byte that cannot begin any signature.
    /// </summary>
    private static readonly SearchValues<byte> SignatureFirstBytes = SearchValues.Create(
        [JpegStart[0], PngStart[0], PdfStart[0], ZipStart[0], Gif87Start[0], BmpStart[0], Mp3Id3Start[0]]);

    /// <summary>
    /// Public entry point: the returned task completes with every candidate found, including those
    /// carried over from resumeCheckpoint. Pausing, cancellation and checkpointing are all
    /// optional.
    /// </summary>
    public static Task<List<DeletedFileEntry>> ScanAsync(
        string driveRoot,
        long totalBytes,
        IProgress<DeepScanProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        DeepScanPauseController? pauseController = null,
        DeepScanCheckpoint? resumeCheckpoint = null,
        Action<DeepScanCheckpoint>? checkpointSink = null,
        string? volumeGuid = null)
        => ScanAsync(
            driveRoot,
            totalBytes,
            progress,
            cancellationToken,
            static root => new RawVolumeReader(root), pauseController, resumeCheckpoint, checkpointSink, volumeGuid);

    // El lector RAW se crea dentro del trabajador.
    internal static Task<List<DeletedFileEntry>> ScanAsync(
        string driveRoot,
        long totalBytes,
        IProgress<DeepScanProgressInfo>? progress,
        CancellationToken cancellationToken,
        Func<string, IRawVolumeReader> readerFactory,
        DeepScanPauseController? pauseController = null,
        DeepScanCheckpoint? resumeCheckpoint = null,
        Action<DeepScanCheckpoint>? checkpointSink = null,
        string? volumeGuid = null)
        => Task.Run(() => Scan(
            driveRoot,
            totalBytes,
            progress,
            cancellationToken,
            readerFactory,
            pauseController,
            resumeCheckpoint,
            checkpointSink,
            volumeGuid));

    /// <summary>
    /// Scans from the resume offset (or 0) to totalBytes. On cancellation it returns whatever has
    /// been carved so far, and it ends early if a read returns no data. The result list is in
    /// discovery order, and that order numbers the synthetic names.
    /// </summary>
    private static List<DeletedFileEntry> Scan(
        string driveRoot,
        long totalBytes,
        IProgress<DeepScanProgressInfo>? progress,
        CancellationToken token,
        Func<string, IRawVolumeReader> readerFactory,
        DeepScanPauseController? pauseController,
        DeepScanCheckpoint? resumeCheckpoint,
        Action<DeepScanCheckpoint>? checkpointSink,
        string? volumeGuid)
    {
        // Thrown inside Task.Run, so the caller sees it when awaiting the task.
        if (totalBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBytes));
        }

        // The reader is disposed on every exit from Scan, including the early returns on
        // cancellation.
        using var reader = readerFactory(driveRoot);
        // A resumed scan starts from a copy of the checkpoint's results, so new hits are appended
        // after them and numbering continues from their count.
        var results = resumeCheckpoint is null ? new List<DeletedFileEntry>() : resumeCheckpoint.Results.ToList();
        var carry = Array.Empty<byte>();
        // Resuming backs up by the overlap so a signature straddling the checkpoint offset is
        // rescanned. For example, NextOffset 16 MB restarts at 16 MB − 32. The carry starts empty,
        // so the first buffer begins exactly here.
        var nextOffset = Math.Max(0L, (resumeCheckpoint?.NextOffset ?? 0L) - SignatureOverlap);
        // Recomputed as the furthest end among resumed results so hits inside them are still
        // skipped. The value is −1 when there are none, which keeps offset 0 eligible.
        var lastCarvedEndOffset = results.Count == 0 ? -1L : results.Max(static result => result.RawOffset + result.SizeBytes);
        var unreadableBytes = resumeCheckpoint?.UnreadableBytes ?? 0L;
        var readErrors = resumeCheckpoint?.ReadErrors ?? 0;
        var stopwatch = Stopwatch.StartNew();

        while (nextOffset < totalBytes)
        {
            // The pause controller is consulted before each chunk, and cancellation is tested
            // right after it.
            pauseController?.Checkpoint(token);
            if (token.IsCancellationRequested)
            {
                // Breaking (rather than returning) still sends the final progress report below.
                break;
            }

            var length = (int)Math.Min(ScanChunkSize, totalBytes - nextOffset);
            // Unreadable bytes and error counts from this tolerant read feed the scan-wide totals
            // shown in progress and checkpoints.
            var read = reader.ReadTolerant(nextOffset, length, 256 * 1024, 0);
            var chunk = read.Data;
            unreadableBytes += read.UnreadableBytes;
            readErrors += read.ReadErrors;
            // No data at all ends the scan; the totals and results gathered so far are reported
            // and returned.
            if (chunk.Length == 0)
            {
                break;
            }

            // The buffer is carry + chunk. bufferStartOffset maps buffer index 0 back to its
            // volume offset. On the second chunk, for example, nextOffset is 8 MB and the carry is
            // 32 bytes, so index 0 is volume offset 8 MB − 32.
            var scanBuffer = new byte[carry.Length + chunk.Length];
            if (carry.Length > 0)
            {
                Buffer.BlockCopy(carry, 0, scanBuffer, 0, carry.Length);
            }
            Buffer.BlockCopy(chunk, 0, scanBuffer, carry.Length, chunk.Length);
            var bufferStartOffset = nextOffset - carry.Length;

            var localIndex = 0;
            while (localIndex < scanBuffer.Length)
            {
                pauseController?.Checkpoint(token);
                if (token.IsCancellationRequested)
                {
                    return results;
                }

                // Vectorised jump to the next byte that could start a signature; when none is
                // left, the rest of the buffer is done.
                var firstByteIndex = scanBuffer.AsSpan(localIndex).IndexOfAny(SignatureFirstBytes);
                if (firstByteIndex < 0)
                {
                    break;
                }

                localIndex += firstByteIndex;
                var globalOffset = bufferStartOffset + localIndex;
                // For example, a file carved at 0x1000 with 0x500 bytes sets the floor to 0x1500,
                // so candidates from 0x1000 through 0x14FF are passed over, in this chunk and in
                // later ones.
                if (globalOffset < 0 || globalOffset < lastCarvedEndOffset)
                {
                    // El solape del chunk existe para no perder firmas partidas, pero no debe emitir
                    // una segunda entrada del mismo rastro dentro del archivo que ya fue tallado.
                    localIndex++;
                    continue;
                }

                // The first byte only narrows the choice; DetectStart confirms the complete
                // signature within this buffer.
                var kind = DetectStart(scanBuffer, localIndex);
                if (kind == null)
                {
                    localIndex++;
                    continue;
                }
                // Advancing before carving means every failure path below (null result, caught
                // read errors) resumes at the next byte.
                localIndex++;

                DeletedFileEntry? carved;
                try
                {
                    // TryCarve re-reads from the volume, not from scanBuffer, so a header running
                    // past the buffer end is still validated. The sequence is results.Count + 1,
                    // so rejected candidates never consume a number.
                    carved = TryCarve(reader, driveRoot, totalBytes, globalOffset, kind.Value, results.Count + 1, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation surfacing from carving returns immediately, without a final
                    // progress report or checkpoint.
                    return results;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // A device or I/O failure while carving counts as one read error and drops
                    // only this candidate; scanning continues.
                    readErrors++;
                    continue;
                }
                catch (IOException)
                {
                    readErrors++;
                    continue;
                }

                if (carved != null)
                {
                    results.Add(carved);
                    // The end of an accepted file becomes the new floor for hits, including hits
                    // re-seen through the carry. The advance below, added to the earlier +1, moves
                    // past the whole signature, for example 8 bytes for PNG.
                    lastCarvedEndOffset = carved.RawOffset + carved.SizeBytes;
                    // Un SOI de JPEG o marca PNG interno no es inicio de un nuevo archivo y hay documentos
                    // cuyo doble cierre es ambiguo: tras aceptar el archivo se salta su firma inicial.
                    // Los offsets inmediatamente posteriores al cierre (ruido binario) quedan analizables.
                    localIndex += Math.Max(0, kind.Value.Start.Length - 1);
                }
            }

            // Advances by the bytes actually returned, which become the base offset for the next
            // read.
            nextOffset += chunk.Length;
            // Keeps the last 32 bytes of the combined buffer; a signature cut off at the end of
            // this buffer fails Matches here and is matched whole next time.
            var carrySize = Math.Min(SignatureOverlap, scanBuffer.Length);
            carry = carrySize == 0 ? Array.Empty<byte>() : scanBuffer[^carrySize..];

            // Reports at most every 200 ms, but always once the end of the volume is reached.
            if (stopwatch.Elapsed >= ProgressInterval || nextOffset >= totalBytes)
            {
                progress?.Report(new DeepScanProgressInfo(
                    Math.Min(nextOffset, totalBytes), totalBytes, results.Count, unreadableBytes, readErrors));
                stopwatch.Restart();
            }

            // A checkpoint follows every chunk. Results are copied to an array so later additions
            // do not change what the sink received. NextOffset is clamped to totalBytes.
            checkpointSink?.Invoke(new DeepScanCheckpoint(
                1,
                driveRoot,
                volumeGuid,
                totalBytes,
                Math.Min(nextOffset, totalBytes),
                results.ToArray(),
                unreadableBytes,
                readErrors,
                DateTimeOffset.UtcNow));
        }

        // Reached after finishing, a pause-time cancel, or an empty read.
        progress?.Report(new DeepScanProgressInfo(Math.Min(nextOffset, totalBytes), totalBytes, results.Count, unreadableBytes, readErrors));
        return results;
    }

    /// <summary>
    /// Carves one candidate: header check, end search chosen by CarveMode, size bounds, a second
    /// header check with the final size, then an entry. It returns null whenever any step fails.
    /// All reads share one CarveReadStats, which sets the risk level of the result.
    /// </summary>
    private static DeletedFileEntry? TryCarve(
        IRawVolumeReader reader,
        string driveRoot,
        long volumeBytes,
        long startOffset,
        SignatureKind kind,
        int sequence,
        CancellationToken token)
    {
        // Clamped to the volume end. For example, a signature 100 bytes before the end can only be
        // carved up to those 100 bytes.
        var maxEnd = Math.Min(volumeBytes, startOffset + MaxCarvedFileBytes);
        var readStats = new CarveReadStats();
        // Cheap 64-byte check first, so false hits do not trigger long end searches.
        if (!ValidateStartBeforeCarve(reader, startOffset, kind, readStats))
        {
            return null;
        }

        // JPEG searches for its terminator from the SOS segment (or just after the signature if
        // the segments cannot be walked). PDF, the only Terminator mode, searches from just past
        // "%PDF-". ZIP searches for its end record from just past the local header signature.
        var endOffset = kind.Mode switch
        {
            CarveMode.Zip => FindZipEnd(reader, startOffset, startOffset + kind.Start.Length, maxEnd, token, readStats),
            CarveMode.Png => FindPngEnd(reader, startOffset, maxEnd, token, readStats),
            CarveMode.Bmp => FindBmpEnd(reader, startOffset, maxEnd, readStats),
            CarveMode.Gif => FindGifEnd(reader, startOffset, maxEnd, token, readStats),
            CarveMode.Mp3 => FindMp3End(reader, startOffset, maxEnd, token, readStats),
            CarveMode.Jpeg => FindTerminator(reader, FindJpegScanStart(reader, startOffset, maxEnd, readStats), maxEnd, kind.End, token, readStats),
            _ => FindTerminator(reader, startOffset + kind.Start.Length, maxEnd, kind.End, token, readStats)
        };
        // No end found, or an end not past the start, means no candidate.
        if (endOffset is null || endOffset.Value <= startOffset)
        {
            return null;
        }

        var sizeBytes = endOffset.Value - startOffset;
        // A file no larger than its own signature, or larger than the cap, is rejected.
        if (sizeBytes <= kind.Start.Length || sizeBytes > MaxCarvedFileBytes)
        {
            return null;
        }
        // Repeats the header checks with the known size; for BMP this also requires the declared
        // size to equal the carved size.
        if (!ValidateCandidate(reader, startOffset, sizeBytes, kind, readStats))
        {
            return null;
        }

        // Uses the stats from every read of this candidate, validations included. Any unreadable
        // byte marks the entry high risk and appends a damage note.
        var tailDetail = readStats.UnreadableBytes > 0
            ? $" Tallado tolerante: {readStats.UnreadableBytes:N0} bytes ilegibles en {readStats.ReadErrors:N0} lectura(s); el archivo puede estar parcialmente dañado."
            : string.Empty;

        // Entries have no file-system record: RecordNumber is the negated sequence, and the name
        // and path are built from the sequence and hex offset. For example, sequence 7 as PNG at
        // offset 0x1F400 gives RAW_000007.png and "offset 0x1F400".
        return new DeletedFileEntry
        {
            RecordNumber = -sequence,
            ParentRecordNumber = -1,
            Name = $"RAW_{sequence:000000}{kind.Extension}",
            OriginalPath = $"Escaneo profundo · offset 0x{startOffset:X}",
            SourceDrive = driveRoot,
            Extension = kind.Extension,
            SizeBytes = sizeBytes,
            ModifiedUtc = null,
            IsDirectory = false,
            IsDeepScanResult = true,
            RawOffset = startOffset,
            FileSystem = "RAW",
            ClusterHealth = readStats.UnreadableBytes > 0
                ? ClusterRecoveryHealth.HighRisk
                : ClusterRecoveryHealth.Possible,
            ClusterHealthDetail = (kind.Extension == ".mp3"
                ? "Candidato forense encontrado por ID3 y secuencia de frames MPEG válidos. Puede pertenecer a un archivo activo o eliminado; la ruta y fecha originales no están disponibles."
                : "Candidato forense encontrado por firma RAW con validación estructural básica. Puede pertenecer a un archivo activo o eliminado; la ruta y fecha originales no están disponibles.") + tailDetail
        };
    }

    /// <summary>
    /// Checks the signature and format header from a 64-byte sample. Any extension without a
    /// validator is rejected.
    /// </summary>
    private static bool ValidateStartBeforeCarve(
        IRawVolumeReader reader,
        long startOffset,
        SignatureKind kind,
        CarveReadStats stats)
    {
        // A short read near the volume end makes the length checks fail instead of indexing past
        // the sample.
        var sample = ReadTolerant(reader, startOffset, 64, stats);
        if (sample.Length < kind.Start.Length || !Matches(sample, 0, kind.Start))
        {
            return false;
        }

        return kind.Extension switch
        {
            ".jpg" => ValidateJpegHeader(sample),
            ".png" => ValidatePngHeader(sample),
            ".pdf" => ValidatePdfHeader(sample),
            ".zip" => ValidateZipHeader(sample),
            ".gif" => ValidateGifHeader(sample),
            ".bmp" => ValidateBmpStart(sample),
            ".mp3" => ValidateId3Header(sample),
            _ => false
        };
    }

    /// <summary>
    /// Header-only BMP check used before the end is known. BitConverter reads in host byte order,
    /// which matches BMP's little-endian fields on little-endian machines.
    /// </summary>
    private static bool ValidateBmpStart(byte[] sample)
    {
        if (sample.Length < 18 || !Matches(sample, 0, BmpStart))
        {
            return false;
        }

        // The file size is at offset 2, the pixel-data offset at 10 and the DIB header size at 14.
        // A size of at least 26 allows a 14-byte file header plus the smallest (12-byte) DIB
        // header.
        var fileSize = BitConverter.ToUInt32(sample, 2);
        var pixelOffset = BitConverter.ToUInt32(sample, 10);
        var dibSize = BitConverter.ToUInt32(sample, 14);
        return fileSize >= 26
               && fileSize <= MaxCarvedFileBytes
               && pixelOffset < fileSize
               && dibSize is 12 or 16 or 40 or 52 or 56 or 64 or 108 or 124;
    }

    /// <summary>
    /// Same checks as ValidateStartBeforeCarve, but the sample never exceeds the carved size and
    /// BMP is checked against that size.
    /// </summary>
    private static bool ValidateCandidate(
        IRawVolumeReader reader,
        long startOffset,
        long size,
        SignatureKind kind,
        CarveReadStats stats)
    {
        var sample = ReadTolerant(reader, startOffset, (int)Math.Min(size, 64), stats);
        if (sample.Length < kind.Start.Length || !Matches(sample, 0, kind.Start))
        {
            return false;
        }

        return kind.Extension switch
        {
            ".jpg" => ValidateJpegHeader(sample),
            ".png" => ValidatePngHeader(sample),
            ".pdf" => ValidatePdfHeader(sample),
            ".zip" => ValidateZipHeader(sample),
            ".gif" => ValidateGifHeader(sample),
            ".bmp" => ValidateBmpHeader(sample, size),
            ".mp3" => ValidateId3Header(sample),
            _ => false
        };
    }

    /// <summary>
    /// Only the byte after FF D8 FF is examined. For example, 0xE1 (APP1) passes and 0x00 fails;
    /// 0xC4, 0xC8 and 0xCC are absent from the accepted set.
    /// </summary>
    private static bool ValidateJpegHeader(byte[] sample)
    {
        if (sample.Length < 4 || !Matches(sample, 0, JpegStart))
        {
            return false;
        }

        // Un segmento real debe ser un marcador conocido: APPn, SOF o DQT.
        return sample[3] switch
        {
            >= 0xE0 and <= 0xEF => true,       // APPn
            0xC0 or 0xC1 or 0xC2 or 0xC3 or     // SOF
            0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or
            0xCD or 0xCE or 0xCF or
            0xDB => true,                       // DQT
            _ => false
        };
    }

    /// <summary>
    /// The first chunk must be IHDR: its 4-byte length follows the 8-byte signature, the type sits
    /// at 12–15, and the big-endian width and height sit at 16 and 20.
    /// </summary>
    private static bool ValidatePngHeader(byte[] sample)
    {
        if (sample.Length < 24 || !Matches(sample, 0, PngStart))
        {
            return false;
        }

        if (sample[12] != 'I' || sample[13] != 'H' || sample[14] != 'D' || sample[15] != 'R')
        {
            return false;
        }

        var width = ReadUInt32BigEndian(sample, 16);
        var height = ReadUInt32BigEndian(sample, 20);
        // Both dimensions must be from 1 to 1,000,000 pixels.
        return width > 0 && height > 0 && width <= 1_000_000 && height <= 1_000_000;
    }

    /// <summary>
    /// For example, "%PDF-1.7" and "%PDF-2.0" pass, while "%PDF-3.0" and "%PDF-1x" fail.
    /// </summary>
    private static bool ValidatePdfHeader(byte[] sample)
    {
        if (sample.Length < 8 || !Matches(sample, 0, PdfStart))
        {
            return false;
        }

        // "%PDF-1.x" con dígitos.
        var major = sample[5];
        if (major is < (byte)'1' or > (byte)'2' || sample[6] != (byte)'.')
        {
            return false;
        }
        var minor = sample[7];
        return minor is >= (byte)'0' and <= (byte)'9';
    }

    /// <summary>
    /// Checks the 30-byte fixed part of a local file header: version needed at offset 4,
    /// compression method at 8, and name and extra-field lengths at 26 and 28.
    /// </summary>
    private static bool ValidateZipHeader(byte[] sample)
    {
        if (sample.Length < 30 || !Matches(sample, 0, ZipStart))
        {
            return false;
        }

        var versionNeeded = BitConverter.ToUInt16(sample, 4);
        var compression = BitConverter.ToUInt16(sample, 8);
        var nameLength = BitConverter.ToUInt16(sample, 26);
        var extraLength = BitConverter.ToUInt16(sample, 28);
        // The version needed must be 1–63, and the compression method must be one of the six
        // listed codes.
        return versionNeeded > 0
               && versionNeeded <= 63
               && compression is 0 or 8 or 9 or 12 or 14 or 93
               && 30L + nameLength + extraLength <= MaxCarvedFileBytes;
    }

    /// <summary>
    /// Either GIF signature followed by a nonzero little-endian logical screen width (offset 6) and
    /// height (offset 8).
    /// </summary>
    private static bool ValidateGifHeader(byte[] sample)
    {
        if (sample.Length < 13 || (!Matches(sample, 0, Gif87Start) && !Matches(sample, 0, Gif89Start)))
        {
            return false;
        }

        var width = BitConverter.ToUInt16(sample, 6);
        var height = BitConverter.ToUInt16(sample, 8);
        return width > 0 && height > 0;
    }

    /// <summary>
    /// The BMP end comes from the declared size, so this equality ties the carved length to the
    /// header.
    /// </summary>
    private static bool ValidateBmpHeader(byte[] sample, long size)
    {
        if (sample.Length < 18 || !Matches(sample, 0, BmpStart))
        {
            return false;
        }

        var declaredSize = BitConverter.ToUInt32(sample, 2);
        var pixelOffset = BitConverter.ToUInt32(sample, 10);
        var dibSize = BitConverter.ToUInt32(sample, 14);
        return declaredSize == size
               && declaredSize >= 26
               && pixelOffset < declaredSize
               && dibSize is 12 or 16 or 40 or 52 or 56 or 64 or 108 or 124;
    }

    /// <summary>
    /// Byte 3 is the major version, and bytes 6–9 hold the tag size. Each size byte must keep its
    /// top bit clear for DecodeSynchsafe to apply.
    /// </summary>
    private static bool ValidateId3Header(byte[] sample)
    {
        if (sample.Length < 10 || !Matches(sample, 0, Mp3Id3Start))
        {
            return false;
        }

        // ID3v2.4, ID3v2.3 o ID3v2.2. El tamaño de la cabecera es synchsafe.
        if (sample[3] is < 2 or > 4)
        {
            return false;
        }
        return sample[6] < 0x80 && sample[7] < 0x80 && sample[8] < 0x80 && sample[9] < 0x80;
    }

    // Los segmentos de cabecera se saltan por su longitud declarada: el EOI de una miniatura EXIF (APP1)
    // no cierra la imagen principal. El cierre se busca desde el SOS; si la cadena no es legible, desde la firma.
    private static long FindJpegScanStart(
        IRawVolumeReader reader,
        long startOffset,
        long maxEnd,
        CarveReadStats stats)
    {
        // Walks the marker segments after FF D8. Each segment is FF, marker, and a big-endian
        // length that counts its own two bytes. For example, APP0 with length 16 at start+2 puts
        // the next marker at start+20.
        var cursor = startOffset + 2;
        while (cursor + 4 <= maxEnd)
        {
            var segment = ReadTolerant(reader, cursor, 4, stats);
            if (segment.Length < 4 || segment[0] != 0xFF)
            {
                // A short read or a byte other than 0xFF ends the walk, falling back to searching
                // from just after the signature.
                break;
            }

            if (segment[1] == 0xDA)
            {
                // The SOS offset is returned, so the EOI search begins at the compressed data.
                return cursor;
            }

            var segmentLength = (segment[2] << 8) | segment[3];
            // Markers 0x01, 0xFF and 0xD0–0xD9 have no length field, and a length below 2 cannot
            // be valid; either stops the walk.
            if (segment[1] is 0x01 or 0xFF or >= 0xD0 and <= 0xD9 || segmentLength < 2)
            {
                break;
            }

            cursor += 2 + segmentLength;
        }

        // Fallback: the EOI search starts just past FF D8 FF.
        return startOffset + JpegStart.Length;
    }

    /// <summary>
    /// Finds the first terminator at or after searchStart and before maxEnd, and returns the offset
    /// just past it. A cancel, an empty read or no match returns null, which drops the candidate.
    /// </summary>
    private static long? FindTerminator(
        IRawVolumeReader reader,
        long searchStart,
        long maxEnd,
        byte[] terminator,
        CancellationToken token,
        CarveReadStats stats)
    {
        var overlap = Array.Empty<byte>();
        var cursor = searchStart;
        while (cursor < maxEnd)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var length = (int)Math.Min(SearchChunkSize, maxEnd - cursor);
            var chunk = ReadTolerant(reader, cursor, length, stats);
            if (chunk.Length == 0)
            {
                return null;
            }

            var buffer = new byte[overlap.Length + chunk.Length];
            if (overlap.Length > 0)
            {
                Buffer.BlockCopy(overlap, 0, buffer, 0, overlap.Length);
            }
            Buffer.BlockCopy(chunk, 0, buffer, overlap.Length, chunk.Length);
            var bufferStart = cursor - overlap.Length;

            var idx = IndexOf(buffer, terminator, 0);
            if (idx >= 0)
            {
                return bufferStart + idx + terminator.Length;
            }

            // Keeps terminator length − 1 bytes so a terminator split across reads is found. With
            // FF D9, a trailing FF plus a leading D9 match at buffer index 0, and the end is
            // bufferStart + 2.
            var keep = Math.Min(Math.Max(0, terminator.Length - 1), buffer.Length);
            overlap = keep == 0 ? Array.Empty<byte>() : buffer[^keep..];
            cursor += chunk.Length;
        }

        return null;
    }

    /// <summary>
    /// Finds the first end-of-central-directory record consistent with a single-disk archive
    /// beginning at archiveStart. It returns the offset just past the record and its comment.
    /// </summary>
    private static long? FindZipEnd(
        IRawVolumeReader reader,
        long archiveStart,
        long searchStart,
        long maxEnd,
        CancellationToken token,
        CarveReadStats stats)
    {
        var overlap = Array.Empty<byte>();
        var cursor = searchStart;
        while (cursor < maxEnd)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var length = (int)Math.Min(SearchChunkSize, maxEnd - cursor);
            var chunk = ReadTolerant(reader, cursor, length, stats);
            if (chunk.Length == 0)
            {
                return null;
            }

            var buffer = new byte[overlap.Length + chunk.Length];
            if (overlap.Length > 0)
            {
                Buffer.BlockCopy(overlap, 0, buffer, 0, overlap.Length);
            }
            Buffer.BlockCopy(chunk, 0, buffer, overlap.Length, chunk.Length);
            var bufferStart = cursor - overlap.Length;

            var localStart = 0;
            while (true)
            {
                // Every occurrence in the buffer is tried in order, because the signature bytes
                // can also appear inside compressed data.
                var idx = IndexOf(buffer, ZipEnd, localStart);
                if (idx < 0)
                {
                    break;
                }

                // The 22 fixed bytes must be in the buffer before the fields can be read; shorter
                // tails are seen again through the overlap.
                if (buffer.Length - idx >= 22)
                {
                    var disk = BitConverter.ToUInt16(buffer, idx + 4);
                    var startDisk = BitConverter.ToUInt16(buffer, idx + 6);
                    var entriesOnDisk = BitConverter.ToUInt16(buffer, idx + 8);
                    var entriesTotal = BitConverter.ToUInt16(buffer, idx + 10);
                    var centralSize = BitConverter.ToUInt32(buffer, idx + 12);
                    var centralOffset = BitConverter.ToUInt32(buffer, idx + 16);
                    var commentLength = BitConverter.ToUInt16(buffer, idx + 20);
                    var recordLength = 22 + commentLength;
                    var recordStart = bufferStart + idx;
                    // The central directory offset counts from the archive start. For example, an
                    // archive at 0x10000 with the record at 0x10800 gives 0x800; offset 0x700 plus
                    // size 0x100 ends at 0x800, which is accepted.
                    var archiveRelativeStart = recordStart - archiveStart;
                    var centralEnd = (long)centralOffset + centralSize;
                    if (disk == 0
                        && startDisk == 0
                        && entriesOnDisk == entriesTotal
                        && entriesTotal > 0
                        && centralEnd <= archiveRelativeStart
                        && buffer.Length - idx >= recordLength)
                    {
                        // Accepted only when the record and its full comment are inside this
                        // buffer; otherwise the overlap brings the record back with more bytes.
                        return recordStart + recordLength;
                    }
                }

                localStart = idx + 1;
            }

            // Keeps up to a full maximum-size record; records already rejected are simply checked
            // again.
            var keep = Math.Min(EndOfCentralDirectoryMaxLength, buffer.Length);
            overlap = keep == 0 ? Array.Empty<byte>() : buffer[^keep..];
            cursor += chunk.Length;
        }

        return null;
    }

    /// <summary>
    /// Walks PNG chunks from just after the signature: 4-byte length, 4-byte type, data, 4-byte
    /// CRC. For example, IHDR with length 13 at start+8 ends at start+33. It stops at IEND, and the
    /// guard caps the walk at 1,000,000 chunks.
    /// </summary>
    private static long? FindPngEnd(
        IRawVolumeReader reader,
        long startOffset,
        long maxEnd,
        CancellationToken token,
        CarveReadStats stats)
    {
        var cursor = startOffset + PngStart.Length;
        var guard = 0;
        while (cursor + 12 <= maxEnd && guard++ < 1_000_000)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var chunkHeader = ReadTolerant(reader, cursor, 8, stats);
            if (chunkHeader.Length != 8)
            {
                return null;
            }

            var declaredLength = ReadUInt32BigEndian(chunkHeader, 0);
            var chunkEnd = cursor + 12L + declaredLength;
            // A declared length that runs past maxEnd rejects the candidate rather than being
            // truncated.
            if (chunkEnd > maxEnd)
            {
                return null;
            }

            if (chunkHeader[4] == 'I' && chunkHeader[5] == 'E' && chunkHeader[6] == 'N' && chunkHeader[7] == 'D')
            {
                // IEND must carry no data; the returned end includes its CRC.
                return declaredLength == 0 ? chunkEnd : null;
            }

            cursor = chunkEnd;
        }

        return null;
    }

    /// <summary>
    /// The end comes from the declared size alone. For example, a declared 0x36 (54) bytes gives
    /// start + 54 if that is within maxEnd.
    /// </summary>
    private static long? FindBmpEnd(
        IRawVolumeReader reader,
        long startOffset,
        long maxEnd,
        CarveReadStats stats)
    {
        var header = ReadTolerant(reader, startOffset, 18, stats);
        if (header.Length < 18 || !Matches(header, 0, BmpStart))
        {
            return null;
        }

        var declaredSize = BitConverter.ToUInt32(header, 2);
        if (declaredSize < 26 || declaredSize > MaxCarvedFileBytes)
        {
            return null;
        }

        var end = startOffset + declaredSize;
        return end <= maxEnd ? end : null;
    }

    /// <summary>
    /// Walks GIF blocks after the 13-byte header (signature plus logical screen descriptor) until
    /// the trailer 0x3B. It returns the offset just past the trailer, and null for any unknown
    /// block byte, short read or overrun.
    /// </summary>
    private static long? FindGifEnd(
        IRawVolumeReader reader,
        long startOffset,
        long maxEnd,
        CancellationToken token,
        CarveReadStats stats)
    {
        var header = ReadTolerant(reader, startOffset, 13, stats);
        if (header.Length < 13 || (!Matches(header, 0, Gif87Start) && !Matches(header, 0, Gif89Start)))
        {
            return null;
        }

        var cursor = startOffset + 13;
        var packedFields = header[10];
        if ((packedFields & 0x80) != 0)
        {
            // Packed bit 0x80 flags a global color table of 3 × 2^(N+1) bytes, where N is the low
            // three bits. For example, N = 7 gives 768 bytes.
            var globalColorTableSize = 3L * (1 << ((packedFields & 0x07) + 1));
            cursor += globalColorTableSize;
        }

        while (cursor < maxEnd)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var identifier = ReadTolerant(reader, cursor, 1, stats);
            if (identifier.Length != 1)
            {
                return null;
            }

            switch (identifier[0])
            {
                case 0x3B:
                    return cursor + 1;
                case 0x21:
                {
                    // Reads the extension label and the first block's size byte. For a graphic
                    // control extension 21 F9 04 … 00, the cursor moves +2, then +1+4, and
                    // SkipGifSubBlocks consumes the final 00, giving 8 bytes in all.
                    var head = ReadTolerant(reader, cursor + 1, 2, stats);
                    if (head.Length < 2)
                    {
                        return null;
                    }
                    cursor += 2;
                    var blockSize = head[1];
                    cursor += 1 + blockSize;
                    var end = SkipGifSubBlocks(reader, cursor, maxEnd, token, stats);
                    if (end is null)
                    {
                        return null;
                    }
                    cursor = end.Value;
                    break;
                }
                case 0x2C:
                {
                    // The separator is followed by 9 descriptor bytes: position and size as four
                    // 16-bit values, then the packed byte at index 8. The local color table
                    // follows with the same size rule as the global one.
                    var imageHeader = ReadTolerant(reader, cursor + 1, 9, stats);
                    if (imageHeader.Length < 9)
                    {
                        return null;
                    }
                    cursor += 10;
                    var imagePacked = imageHeader[8];
                    if ((imagePacked & 0x80) != 0)
                    {
                        var localTableSize = 3L * (1 << ((imagePacked & 0x07) + 1));
                        cursor += localTableSize;
                    }

                    var minCodeSizeBuffer = ReadTolerant(reader, cursor, 1, stats);
                    if (minCodeSizeBuffer.Length != 1)
                    {
                        return null;
                    }
                    var minimumCodeSize = minCodeSizeBuffer[0];
                    // The LZW minimum code size must be 2–12, which rejects random bytes that
                    // happen to look like a separator.
                    if (minimumCodeSize < 2 || minimumCodeSize > 12)
                    {
                        return null;
                    }
                    cursor += 1;

                    var end = SkipGifSubBlocks(reader, cursor, maxEnd, token, stats);
                    if (end is null)
                    {
                        return null;
                    }
                    cursor = end.Value;
                    break;
                }
                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips a chain of data sub-blocks (length byte plus data) and returns the offset just after
    /// the zero-length terminator. It returns null on a cancel, a short read, or a block running
    /// past maxEnd.
    /// </summary>
    private static long? SkipGifSubBlocks(
        IRawVolumeReader reader,
        long cursor,
        long maxEnd,
        CancellationToken token,
        CarveReadStats stats)
    {
        while (cursor < maxEnd)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var lengthBuffer = ReadTolerant(reader, cursor, 1, stats);
            if (lengthBuffer.Length != 1)
            {
                return null;
            }
            cursor += 1;
            var blockLength = lengthBuffer[0];
            if (blockLength == 0)
            {
                return cursor;
            }

            cursor += blockLength;
            if (cursor > maxEnd)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips the ID3v2 tag (and its optional 10-byte footer, flag 0x10 in byte 5), finds a
    /// confirmed first MPEG frame, and then chains frames. The end is just past the last whole
    /// frame, and fewer than three frames rejects the candidate.
    /// </summary>
    private static long? FindMp3End(
        IRawVolumeReader reader,
        long startOffset,
        long maxEnd,
        CancellationToken token,
        CarveReadStats stats)
    {
        var header = ReadTolerant(reader, startOffset, 10, stats);
        if (!ValidateId3Header(header))
        {
            return null;
        }

        // For example, size bytes 00 00 02 01 give 257, so audio starts at start + 10 + 257 =
        // start + 267 without a footer.
        var tagSize = DecodeSynchsafe(header[6], header[7], header[8], header[9]);
        var hasFooter = (header[5] & 0x10) != 0;
        var start = startOffset + 10 + tagSize + (hasFooter ? 10 : 0);
        if (start + 4 >= maxEnd)
        {
            return null;
        }

        // Muchos MP3 comienzan con silencio o frames de tag de información antes del primer frame:
        // la búsqueda se acota a 64 KB y la cadena exige varios frames consecutivos.
        var firstFrameSearchEnd = Math.Min(maxEnd, start + 64 * 1024);
        var firstFrame = FindFirstMp3Frame(reader, start, firstFrameSearchEnd, token, stats);
        if (firstFrame is null)
        {
            return null;
        }

        start = firstFrame.Value;
        var frameCount = 0;
        var end = start;
        // Each frame header must parse, be at least 24 bytes long and fit before maxEnd. The first
        // failure ends the chain, and anything after the last good frame is left out.
        while (start + 4 <= maxEnd)
        {
            if (token.IsCancellationRequested)
            {
                // A cancel mid-chain keeps the frames already chained if there are at least three.
                return frameCount >= 3 ? end : null;
            }

            var frameHeader = ReadTolerant(reader, start, 4, stats);
            if (frameHeader.Length < 4
                || !TryGetMp3FrameLength(frameHeader, out var frameLength)
                || frameLength < 24
                || start + frameLength > maxEnd)
            {
                break;
            }

            frameCount++;
            start += frameLength;
            end = start;
        }

        return frameCount >= 3 ? end : null;
    }

    /// <summary>
    /// Steps one byte at a time and accepts a position only when a second valid header sits exactly
    /// one frame length later. Each position costs up to two 4-byte reads.
    /// </summary>
    private static long? FindFirstMp3Frame(
        IRawVolumeReader reader,
        long start,
        long end,
        CancellationToken token,
        CarveReadStats stats)
    {
        // Paso de 1 byte: muchos MP3 tienen un ID ajeno al frame en la cabecera. La entropía de una
        // imagen JPEG no contiene una secuencia de varios frames MPEG válidos, pero puede fingir
        // sincronía de un byte. Dos sincronías coherentes hacen el falso positivo despreciable.
        for (var cursor = start; cursor + 4 <= end; cursor++)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            var header = ReadTolerant(reader, cursor, 4, stats);
            if (header.Length < 4)
            {
                // A short read stops the search instead of skipping ahead.
                return null;
            }

            if (!TryGetMp3FrameLength(header, out var frameLength) || frameLength <= 0)
            {
                continue;
            }

            var following = cursor + frameLength;
            if (following + 4 > end)
            {
                continue;
            }

            var nextHeader = ReadTolerant(reader, following, 4, stats);
            if (nextHeader.Length == 4 && TryGetMp3FrameLength(nextHeader, out _))
            {
                return cursor;
            }
        }

        return null;
    }

    /// <summary>
    /// Tolerant read for carving that adds its unreadable-byte and error counts to the candidate's
    /// stats. The third argument is count clamped to 512–64 KB; for example, count 4 gives 512 and
    /// count 2 MB gives 64 KB. Callers check the returned length.
    /// </summary>
    private static byte[] ReadTolerant(
        IRawVolumeReader reader,
        long offset,
        int count,
        CarveReadStats stats)
    {
        var result = reader.ReadTolerant(offset, count, Math.Min(64 * 1024, Math.Max(512, count)), 0);
        stats.UnreadableBytes += result.UnreadableBytes;
        stats.ReadErrors += result.ReadErrors;
        return result.Data;
    }

    /// <summary>
    /// Parses a 4-byte MPEG audio frame header into a frame length in bytes. Frame sync is 0xFF
    /// plus the top three bits of byte 1. Reserved version or layer codes, bitrate index 0 or 15,
    /// and sample-rate index 3 are rejected.
    /// </summary>
    private static bool TryGetMp3FrameLength(byte[] header, out int frameLength)
    {
        frameLength = 0;
        if (header.Length < 4
            || header[0] != 0xFF
            || (header[1] & 0xE0) != 0xE0)
        {
            return false;
        }

        var versionBits = (header[1] >> 3) & 0x03;
        var layerBits = (header[1] >> 1) & 0x03;
        var bitrateIndex = (header[2] >> 4) & 0x0F;
        var sampleRateIndex = (header[2] >> 2) & 0x03;
        var padding = (header[2] >> 1) & 0x01;
        if (versionBits == 1
            || layerBits == 0
            || bitrateIndex is 0 or 0x0F
            || sampleRateIndex == 3)
        {
            return false;
        }

        // MPEG 2.5 queda representado por el valor 25.
        var version = versionBits switch
        {
            3 => 1,
            2 => 2,
            _ => 25
        };
        var layer = layerBits switch
        {
            3 => 1,
            2 => 2,
            _ => 3
        };
        var sampleRate = version switch
        {
            1 => sampleRateIndex switch { 0 => 44_100, 1 => 48_000, _ => 32_000 },
            2 => sampleRateIndex switch { 0 => 22_050, 1 => 24_000, _ => 16_000 },
            _ => sampleRateIndex switch { 0 => 11_025, 1 => 12_000, _ => 8_000 }
        };
        var bitrateKbps = GetMp3BitrateKbps(version, layer, bitrateIndex);
        if (bitrateKbps <= 0)
        {
            return false;
        }

        var bitrateBps = bitrateKbps * 1000;
        // For example, FF FB 90 64 gives MPEG 1 Layer III, 128 kbps, 44.1 kHz and no padding, so
        // the length is 144 × 128000 / 44100 = 417 with integer division.
        frameLength = layer switch
        {
            1 => ((12 * bitrateBps / sampleRate) + padding) * 4,
            3 when version != 1 => (72 * bitrateBps / sampleRate) + padding,
            _ => (144 * bitrateBps / sampleRate) + padding
        };
        // Lengths are capped at 16,384 bytes.
        return frameLength > 0 && frameLength <= 16_384;
    }

    private static int GetMp3BitrateKbps(int version, int layer, int index)
    {
        if (version == 1)
        {
            return layer switch
            {
                1 => new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 }[index],
                2 => new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0 }[index],
                _ => new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 }[index]
            };
        }

        return layer == 1
            ? new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0 }[index]
            : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 }[index];
    }

    /// <summary>
    /// Joins four 7-bit groups into a value of at most 2^28 − 1. For example, 00 00 02 01 gives (2
    /// &lt;&lt; 7) | 1 = 257.
    /// </summary>
    private static int DecodeSynchsafe(byte b0, byte b1, byte b2, byte b3)
        => (b0 << 21) | (b1 << 14) | (b2 << 7) | b3;

    /// <summary>
    /// For example, bytes 00 00 00 0D give 13, as used for PNG chunk lengths.
    /// </summary>
    private static uint ReadUInt32BigEndian(byte[] buffer, int offset)
        => ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];

    /// <summary>
    /// Chooses a format by first byte, then requires the whole signature at offset. The unsigned
    /// cast also rejects negative offsets. BMP and MP3 have an empty End because their ends come
    /// from header fields.
    /// </summary>
    private static SignatureKind? DetectStart(byte[] buffer, int offset)
    {
        if ((uint)offset >= (uint)buffer.Length)
        {
            return null;
        }

        switch (buffer[offset])
        {
            case 0xFF when Matches(buffer, offset, JpegStart):
                return new SignatureKind(".jpg", JpegStart, JpegEnd, CarveMode.Jpeg);
            case 0x89 when Matches(buffer, offset, PngStart):
                return new SignatureKind(".png", PngStart, PngEnd, CarveMode.Png);
            case (byte)'%' when Matches(buffer, offset, PdfStart):
                return new SignatureKind(".pdf", PdfStart, PdfEnd, CarveMode.Terminator);
            case (byte)'P' when Matches(buffer, offset, ZipStart):
                return new SignatureKind(".zip", ZipStart, ZipEnd, CarveMode.Zip);
            case (byte)'G' when Matches(buffer, offset, Gif87Start):
                return new SignatureKind(".gif", Gif87Start, [0x3B], CarveMode.Gif);
            case (byte)'G' when Matches(buffer, offset, Gif89Start):
                return new SignatureKind(".gif", Gif89Start, [0x3B], CarveMode.Gif);
            case (byte)'B' when Matches(buffer, offset, BmpStart):
                return new SignatureKind(".bmp", BmpStart, [], CarveMode.Bmp);
            case (byte)'I' when Matches(buffer, offset, Mp3Id3Start):
                return new SignatureKind(".mp3", Mp3Id3Start, [], CarveMode.Mp3);
            default:
                return null;
        }
    }

    /// <summary>
    /// Linear search from start (clamped at 0). An empty needle returns start, and no match returns
    /// −1.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        if (needle.Length == 0)
        {
            return start;
        }

        for (var i = Math.Max(0, start); i <= haystack.Length - needle.Length; i++)
        {
            if (Matches(haystack, i, needle))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns false when the pattern would run past the buffer, which is why a signature cut off
    /// at a buffer end does not match.
    /// </summary>
    private static bool Matches(byte[] buffer, int offset, byte[] pattern)
    {
        if (offset < 0 || offset + pattern.Length > buffer.Length)
        {
            return false;
        }

        for (var i = 0; i < pattern.Length; i++)
        {
            if (buffer[offset + i] != pattern[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Per-candidate accumulator passed by reference through validation and end-finding. It is kept
    /// separate from the scan-wide totals and decides the entry's risk level.
    /// </summary>
    private sealed class CarveReadStats
    {
        public long UnreadableBytes { get; set; }
        public int ReadErrors { get; set; }
    }

    /// <summary>
    /// Start serves both for validation and for the skip after acceptance. End is searched for only
    /// by the Terminator and Jpeg modes.
    /// </summary>
    private readonly record struct SignatureKind(
        string Extension,
        byte[] Start,
        byte[] End,
        CarveMode Mode);

    /// <summary>
    /// Selects the end-finding strategy in TryCarve; DetectStart assigns Terminator only to PDF.
    /// </summary>
    private enum CarveMode
    {
        Terminator,
        Jpeg,
        Png,
        Zip,
        Gif,
        Bmp,
        Mp3
    }
}
