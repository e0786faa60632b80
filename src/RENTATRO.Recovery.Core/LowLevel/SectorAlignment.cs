namespace RENTATRO.Recovery.Core.LowLevel;

/// <summary>
/// Información de alineamiento de sectores del disco.
/// </summary>
internal readonly record struct SectorAlignment(int? LogicalSectorSize, int? PhysicalSectorSize)
{
    /// <summary>
    /// Desconocido (tamaño de sector no determinado).
    /// </summary>
    public static SectorAlignment Unknown =>
        new SectorAlignment(LogicalSectorSize: null, PhysicalSectorSize: null);
}
