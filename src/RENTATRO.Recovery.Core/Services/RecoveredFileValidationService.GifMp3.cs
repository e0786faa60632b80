/*
 * Checks that a recovered GIF or MP3 file is structurally whole by walking its blocks or frames to
 * the last byte. Any truncation, unexpected byte or size that does not land exactly on the end
 * makes a check return false.
 */
namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Validación estructural de GIF y MP3, igual de estricta que la del resto de formatos.
/// </summary>
public static partial class RecoveredFileValidationService
{
    private static bool ValidateGif(string filePath)
    {
        using var fs = OpenRead(filePath);
        var header = new byte[13];
        if (fs.Read(header, 0, header.Length) != header.Length ||
            !(StartsWithAscii(header, "GIF87a") || StartsWithAscii(header, "GIF89a")))
            return false;
        // The logical screen width and height, at bytes 6 and 8, must both be nonzero.
        if (BitConverter.ToUInt16(header, 6) == 0 || BitConverter.ToUInt16(header, 8) == 0)
            return false;
        // Bit 0x80 marks a global colour table of 3 << (n+1) bytes. For example, n = 7 gives 768
        // bytes.
        if ((header[10] & 0x80) != 0 && !SkipBytes(fs, 3L << ((header[10] & 0x07) + 1)))
            return false;

        var images = 0;
        var descriptor = new byte[9];
        while (true)
        {
            // End of file returns -1, which falls to default and rejects a truncated file.
            switch (fs.ReadByte())
            {
                case 0x3B: // Trailer: debe ser el último byte.
                    // At least one image is required, and data after the trailer fails the check.
                    return images > 0 && fs.Position == fs.Length;
                case 0x21: // Extensión: etiqueta y sub-bloques.
                    if (fs.ReadByte() < 0 || !SkipGifSubBlocks(fs))
                        return false;
                    break;
                case 0x2C: // Imagen: descriptor, tabla local, tamaño mínimo LZW y sub-bloques.
                    if (fs.Read(descriptor, 0, descriptor.Length) != descriptor.Length)
                        return false;
                    // Byte 8 of the image descriptor is its packed field, read the same way as the
                    // global flags.
                    if ((descriptor[8] & 0x80) != 0 && !SkipBytes(fs, 3L << ((descriptor[8] & 0x07) + 1)))
                        return false;
                    // The LZW minimum code size must be 2 to 12. End of file (-1) also fails the
                    // "< 2" test.
                    if (fs.ReadByte() is < 2 or > 12 || !SkipGifSubBlocks(fs))
                        return false;
                    images++;
                    break;
                default:
                    return false;
            }
        }
    }

    private static bool ValidateMp3(string filePath)
    {
        using var fs = OpenRead(filePath);
        var header = new byte[10];
        if (fs.Read(header, 0, header.Length) != header.Length)
            return false;

        long position = 0;
        if (StartsWithAscii(header, "ID3"))
        {
            // ID3v2 sizes are synchsafe, so any byte with its top bit set is invalid.
            if (header[6] >= 0x80 || header[7] >= 0x80 || header[8] >= 0x80 || header[9] >= 0x80)
                return false;
            // Seven bits per byte. For example, 00 00 02 01 gives 2<<7 | 1 = 257, so frames start
            // at 267, or 277 when flag 0x10 adds the footer.
            var tagSize = (header[6] << 21) | (header[7] << 14) | (header[8] << 7) | header[9];
            position = 10L + tagSize + ((header[5] & 0x10) != 0 ? 10 : 0);
        }

        var hasId3v1 = false;
        // The trailing ID3v1 tag is looked for only when the last 128 bytes lie past the ID3v2
        // tag.
        if (fs.Length - 128 >= position)
        {
            fs.Position = fs.Length - 128;
            hasId3v1 = fs.Read(header, 0, 3) == 3 && StartsWithAscii(header, "TAG");
        }

        // Los frames Layer III deben encadenarse hasta el final exacto o hasta la etiqueta ID3v1.
        var frames = 0;
        var frameHeader = new byte[4];
        while (true)
        {
            if (frames > 0 && (position == fs.Length || (hasId3v1 && position == fs.Length - 128)))
                return true;
            // A tag or frame length that overshoots the file ends here as invalid.
            if (position + 4 > fs.Length)
                return false;
            fs.Position = position;
            if (fs.Read(frameHeader, 0, 4) != 4)
                return false;
            var frameLength = GetMp3FrameLength(frameHeader);
            // A non-positive length is treated as an invalid frame header.
            if (frameLength <= 0)
                return false;
            position += frameLength;
            frames++;
        }
    }
}
