namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Unknown is 0, so an unset or default value reads as Unknown. The known states rise in risk from
/// Excellent (1) to HighRisk (3).
/// </summary>
public enum ClusterRecoveryHealth
{
    /// <summary>
    /// No se pudo comprobar el estado del volumen montado o el campo no aplica.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// El cluster está libre en el volumen montado. Puede recuperarse, pero no garantiza que todavía contenga
    /// el archivo borrado: Windows/exFAT puede reutilizarlo en cualquier momento.
    /// </summary>
    Excellent = 1,

    /// <summary>
    /// El cluster no está marcado como reutilizado en el bitmap leído, pero el bitmap es una fotografía
    /// actual y no puede confirmar que sus datos anteriores siguen intactos.
    /// </summary>
    Possible = 2,

    /// <summary>
    /// El bitmap indica que el cluster vuelve a tener estado asignado. Hay un riesgo alto de que ya haya sido
    /// reutilizado por nuevos datos, aunque no es prueba matemática absoluta de sobrescritura completa.
    /// </summary>
    HighRisk = 3
}
