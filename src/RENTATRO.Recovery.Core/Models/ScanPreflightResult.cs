namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Resultado de la comprobación previa al escaneo.
/// </summary>
public sealed record ScanPreflightResult(bool Succeeded, string Message)
{
    /// <summary>
    /// Ok and Fail differ only in Succeeded. The message is kept either way.
    /// </summary>
    public static ScanPreflightResult Ok(string message) => new(true, message);

    public static ScanPreflightResult Fail(string message) => new(false, message);
}
