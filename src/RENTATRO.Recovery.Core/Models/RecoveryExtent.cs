namespace RENTATRO.Recovery.Core.Models;

/// <summary>
/// Tramo de clusters de un archivo. Sin inicio físico, el tramo es sparse y se recupera como ceros.
/// </summary>
public sealed record RecoveryExtent(long LogicalClusterStart, long ClusterCount, long? PhysicalClusterStart);
