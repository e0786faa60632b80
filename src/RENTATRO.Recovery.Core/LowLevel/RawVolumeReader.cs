/*
 * Opens a drive, volume, device or image file for read-only raw access and serves byte-range reads
 * aligned to the logical sector size. Read rounds each request out to whole sectors and trims the
 * result back to the requested range. ReadTolerant builds on Read through CopyInto: it retries a
 * failed block sector by sector and leaves unreadable sectors as zeros. The sector sizes are
 * queried once in the constructor, with 512 as the fallback. ReadVolumeBitmap sends a control code
 * on the same handle. The instance owns the handle, and Dispose closes it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RENTATRO.Recovery.Core.LowLevel;

/// <summary>
/// Lector RAW de solo lectura. En Windows, una unidad como <c>E:\</c> se abre como <c>\\.\E:</c>;
/// cualquier otra raíz (un volumen <c>\\?\Volume{…}</c>, un dispositivo de bloques o una imagen de disco)
/// se abre tal cual.
/// </summary>
public sealed class RawVolumeReader : IRawVolumeReader
{
    private readonly SafeFileHandle _handle;
    /// <summary>
    /// Queried once. It is Unknown off Windows or when the query fails, and then both sector size
    /// properties fall back to 512.
    /// </summary>
    private readonly SectorAlignment _alignment;

    public RawVolumeReader(string driveRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveRoot);
        var root = driveRoot.TrimEnd('\\');
        // "E:\" is trimmed to "E:" and becomes "\\.\E:", the volume device. Any other root loses
        // only its trailing backslashes and is opened unchanged.
        var path = root.Length == 2 && char.IsAsciiLetter(root[0]) && root[1] == ':' ? @"\\.\" + root : root;
        // FileShare.ReadWrite allows the open while other processes keep the volume open for
        // writing. This handle is only ever used for reads.
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        _alignment = QueryAlignment(_handle);
    }

    public int LogicalSectorSize => _alignment.LogicalSectorSize ?? 512;

    public int PhysicalSectorSize => _alignment.PhysicalSectorSize ?? 512;

    public byte[] Read(long offset, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (count <= 0) return [];

        // Un volumen RAW solo acepta lecturas de sectores completos.
        var sector = LogicalSectorSize;
        // With 512-byte sectors, offset 1000 and count 100 give start 512 and end
        // (1000+100+511)/512*512 = 1536. That is a 1024-byte aligned read.
        var start = offset / sector * sector;
        // checked makes a range near long.MaxValue throw instead of wrapping to a wrong end.
        var end = checked((offset + count + sector - 1) / sector * sector);
        var buffer = new byte[checked((int)(end - start))];
        var total = 0;
        // The loop repeats until the buffer is full. A zero return means there is no more data,
        // for example at the end of the volume, and leaves total short.
        while (total < buffer.Length)
        {
            var read = RandomAccess.Read(_handle, buffer.AsSpan(total), start + total);
            if (read <= 0) break;
            total += read;
        }

        var skip = (int)(offset - start);
        // In the example, skip is 1000-512 = 488, so at most 100 bytes are returned. A short read
        // near the end returns fewer bytes, and none when total is below skip.
        return buffer.AsSpan(skip, Math.Clamp(total - skip, 0, count)).ToArray();
    }

    public TolerantReadResult ReadTolerant(long offset, int count, int preferredBlockSize = 262144, int sectorSize = 0)
    {
        // A caller can force a retry granularity other than the queried logical sector size.
        var sector = sectorSize > 0 ? sectorSize : LogicalSectorSize;
        var block = Math.Max(sector, preferredBlockSize);
        // A negative count yields empty data. The array starts zeroed, so skipped sectors stay
        // zero.
        var data = new byte[Math.Max(0, count)];
        long unreadable = 0;
        var errors = 0;
        var position = 0;
        while (position < data.Length)
        {
            var length = Math.Min(block, data.Length - position);
            int copied;
            try
            {
                copied = CopyInto(data, position, offset + position, length);
            }
            catch (IOException)
            {
                // El bloque falló: se relee sector a sector y solo lo ilegible queda en ceros.
                copied = 0;
                while (copied < length)
                {
                    var absolute = offset + position + copied;
                    // Each piece ends at the next sector boundary. For example, absolute 1000 with
                    // sector 512 gives a first piece of 1024-1000 = 24 bytes, and the pieces after
                    // it are whole sectors.
                    var piece = (int)Math.Min(length - copied, (absolute / sector + 1) * sector - absolute);
                    try
                    {
                        var read = CopyInto(data, position + copied, absolute, piece);
                        copied += read;
                        // A short read means the data ended, not that a sector failed. The loop
                        // stops, and the outer check truncates the result.
                        if (read < piece) break;
                    }
                    catch (IOException)
                    {
                        // The failed piece is counted as unreadable, stays zero in data, and is
                        // stepped over.
                        unreadable += piece;
                        errors++;
                        copied += piece;
                    }
                }
            }

            position += copied;
            // When fewer bytes than requested were copied, the data ended. The result is cut to
            // position instead of padded with zeros.
            if (copied < length)
            {
                return new TolerantReadResult(data[..position], unreadable, errors);
            }
        }

        return new TolerantReadResult(data, unreadable, errors);
    }

    public VolumeBitmapChunk ReadVolumeBitmap(long startingLcn, int outputBufferSize = 262144)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El mapa de bits del volumen solo está disponible en Windows.");

        // The input is the starting cluster number as 8 bytes.
        var input = BitConverter.GetBytes(startingLcn);
        // At least 32 bytes, so the 16-byte header and some bitmap always fit.
        var output = new byte[Math.Max(32, outputBufferSize)];
        if (!NativeMethods.DeviceIoControl(_handle, NativeMethods.FsctlGetVolumeBitmap, input, input.Length, output, output.Length, out var returned, IntPtr.Zero)
            && Marshal.GetLastWin32Error() is var error and not NativeMethods.ErrorMoreData)
        {
            throw new Win32Exception(error);
        }

        // The output holds the first cluster at offset 0, the cluster count at offset 8 and the
        // bitmap bytes from offset 16.
        var firstLcn = BitConverter.ToInt64(output, 0);
        var clusters = BitConverter.ToInt64(output, 8);
        // Each bit covers one cluster. For example, 20 clusters need (20+7)/8 = 3 bytes, and the
        // count is capped by what the call actually returned.
        var bytes = (int)Math.Min(Math.Max(0, returned - 16), (clusters + 7) / 8);
        return new VolumeBitmapChunk(firstLcn, bytes, output.AsSpan(16, bytes).ToArray());
    }

    public void Dispose() => _handle.Dispose();

    private int CopyInto(byte[] destination, int destinationOffset, long offset, int count)
    {
        var bytes = Read(offset, count);
        Buffer.BlockCopy(bytes, 0, destination, destinationOffset, bytes.Length);
        return bytes.Length;
    }

    private static SectorAlignment QueryAlignment(SafeFileHandle handle)
    {
        // Off Windows no query is made, and the 512-byte fallback applies.
        if (!OperatingSystem.IsWindows()) return SectorAlignment.Unknown;

        // STORAGE_PROPERTY_QUERY { StorageAccessAlignmentProperty = 6, PropertyStandardQuery = 0 }.
        var query = new byte[12];
        BitConverter.GetBytes(6).CopyTo(query, 0);
        var descriptor = new byte[28];
        // Fewer than 24 bytes returned means the two sector fields at offsets 16 and 20 are not
        // both present.
        if (!NativeMethods.DeviceIoControl(handle, NativeMethods.IoctlStorageQueryProperty, query, query.Length, descriptor, descriptor.Length, out var returned, IntPtr.Zero)
            || returned < 24)
        {
            return SectorAlignment.Unknown;
        }

        var logical = BitConverter.ToInt32(descriptor, 16);
        var physical = BitConverter.ToInt32(descriptor, 20);
        // A missing physical size falls back to the logical one. A missing logical size makes the
        // whole result Unknown.
        return logical > 0
            ? new SectorAlignment(logical, physical > 0 ? physical : logical)
            : SectorAlignment.Unknown;
    }
}
