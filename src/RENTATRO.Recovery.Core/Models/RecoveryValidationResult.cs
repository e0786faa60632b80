namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Validación de un archivo recuperado: tamaño, estructura interna y SHA-256.
/// </summary>
public sealed record RecoveryValidationResult(bool SizeMatches, bool? SignatureMatches, string Detail, string? Sha256)
{
    /// <summary>
    /// A null SignatureMatches, meaning no structural check ran, never counts as validated.
    /// </summary>
    public bool IsValidated => SizeMatches && SignatureMatches == true;
}
