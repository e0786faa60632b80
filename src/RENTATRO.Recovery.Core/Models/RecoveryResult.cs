namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Resultado de recuperar una entrada.
/// </summary>
public sealed record RecoveryResult(
    DeletedFileEntry File,
    bool Success,
    string? OutputPath,
    string Message,
    RecoveryValidationResult? Validation,
    long UnreadableBytes,
    int ReadErrors)
{
    /// <summary>
    /// Escrito, pero con bytes ilegibles rellenados con ceros.
    /// </summary>
    public bool IsPartial => Success && UnreadableBytes > 0;
}
