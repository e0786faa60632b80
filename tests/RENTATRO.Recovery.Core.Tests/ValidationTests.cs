/*
 * Checks RecoveredFileValidationService.Validate against sample files written to a temporary
 * folder. The theory pairs each format's intact sample with one cut short, and adds a GIF with an
 * extra byte and two DOCX archives. The fact covers a size mismatch and a missing file.
 */
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.Core.Tests;

public class ValidationTests
{
    public static TheoryData<string, byte[], bool> Files()
    {
        var data = new TheoryData<string, byte[], bool>();
        foreach (var (extension, valid) in new[]
        {
            (".jpg", SampleFiles.Jpeg()), (".png", SampleFiles.Png()), (".pdf", SampleFiles.Pdf()),
            (".zip", SampleFiles.Zip()), (".gif", SampleFiles.Gif()), (".bmp", SampleFiles.Bmp()),
            (".mp3", SampleFiles.Mp3()), (".mp3", SampleFiles.Mp3(id3v1: true)), (".mp4", SampleFiles.Mp4())
        })
        {
            data.Add(extension, valid, true);
            // Dropping the final ten bytes must turn the signature result false while the size
            // still matches.
            data.Add(extension, valid[..^10], false);
        }
        // One zero byte after a complete GIF is expected to fail, so trailing data counts against
        // the file.
        data.Add(".gif", [.. SampleFiles.Gif(), 0], false);
        // A DOCX is accepted here only when the archive holds both entries; the next row, without
        // word/document.xml, must fail.
        data.Add(".docx", SampleFiles.Zip(("[Content_Types].xml", "<Types/>"), ("word/document.xml", "<document/>")), true);
        data.Add(".docx", SampleFiles.Zip(("[Content_Types].xml", "<Types/>")), false);
        return data;
    }

    [Theory]
    [MemberData(nameof(Files))]
    public void ValidatesInternalStructureOfEachFormat(string extension, byte[] content, bool expected)
    {
        using var temp = new TempFolder();
        var path = temp.File("archivo" + extension);
        File.WriteAllBytes(path, content);

        // SizeBytes is the written length, so SizeMatches holds in every row and IsValidated
        // follows the signature alone.
        var result = RecoveredFileValidationService.Validate(path, new DeletedFileEntry { Extension = extension, SizeBytes = content.Length });

        Assert.True(result.SizeMatches);
        Assert.Equal(expected, result.SignatureMatches);
        Assert.Equal(expected, result.IsValidated);
    }

    [Fact]
    public void ReportsSizeMismatchAndMissingFile()
    {
        using var temp = new TempFolder();
        var path = temp.File("imagen.png");
        File.WriteAllBytes(path, SampleFiles.Png());

        var shorter = RecoveredFileValidationService.Validate(path, new DeletedFileEntry { Extension = ".png", SizeBytes = 999 });
        var missing = RecoveredFileValidationService.Validate(temp.File("no.png"), new DeletedFileEntry { Extension = ".png" });

        Assert.False(shorter.SizeMatches);
        Assert.True(shorter.SignatureMatches);
        Assert.StartsWith("Tamaño distinto: esperado", shorter.Detail);
        Assert.NotNull(shorter.Sha256);
        // Record equality compares all four fields, including a null hash for the missing file.
        Assert.Equal(new RecoveryValidationResult(false, false, "El archivo recuperado no existe en el destino.", null), missing);
    }
}
