/*
 * Abstraction for raw volume access: plain and fault-tolerant byte reads at volume offsets, sector
 * sizes, and volume bitmap chunks.
 */
namespace RENTATRO.Recovery.Core.LowLevel;

public interface IRawVolumeReader : IDisposable
{
    int LogicalSectorSize { get; }

    int PhysicalSectorSize { get; }

    byte[] Read(long offset, int count);

    TolerantReadResult ReadTolerant(long offset, int count, int preferredBlockSize = 262144, int sectorSize = 0);

    VolumeBitmapChunk ReadVolumeBitmap(long startingLcn, int outputBufferSize = 262144);
}
