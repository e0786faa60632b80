namespace RENTATRO.Recovery.Core.LowLevel;

/// <summary>
/// Un chunk del mapa de bits del volumen NTFS.
/// </summary>
/// <param name="StartingLcn">LCN inicial de este chunk.</param>
/// <param name="BitmapSize">Tamaño del chunk en bytes.</param>
public sealed record VolumeBitmapChunk(long StartingLcn, long BitmapSize, byte[] Bitmap);
