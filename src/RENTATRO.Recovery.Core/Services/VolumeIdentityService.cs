/*
 * Tells whether a recovery destination lies on the scanned volume or on a physical disk it shares.
 * Each path is resolved first to its mount point, then to a volume GUID path, and that volume is
 * asked for its disk extents. The result is verified only when all four lookups succeed. Otherwise
 * every flag is false.
 */
using System.Text;
using RENTATRO.Recovery.Core.LowLevel;

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Compara el volumen y los discos físicos de origen y destino. Solo se verifica en Windows.
/// </summary>
public static class VolumeIdentityService
{
    /// <summary>
    /// A failed lookup returns this, so IsSameVolume and IsSamePhysicalDevice mean nothing unless
    /// IsVerified is true.
    /// </summary>
    private static readonly VolumeIdentityComparison NotVerified = new(false, false, false);

    public static VolumeIdentityComparison Compare(string sourceRoot, string destinationFolder)
    {
        if (!OperatingSystem.IsWindows()) return NotVerified;

        var sourceVolume = GetVolumeGuidPath(sourceRoot);
        // The destination is made absolute first. The source root is passed as given.
        var destinationVolume = GetVolumeGuidPath(Path.GetFullPath(destinationFolder));
        if (sourceVolume is null || destinationVolume is null) return NotVerified;

        var sourceDisks = GetDiskNumbers(sourceVolume);
        var destinationDisks = GetDiskNumbers(destinationVolume);
        if (sourceDisks is null || destinationDisks is null) return NotVerified;

        // For example, a volume spanning disks 0 and 1 and another on disk 1 count as the same
        // physical device.
        return new VolumeIdentityComparison(
            true,
            string.Equals(sourceVolume, destinationVolume, StringComparison.OrdinalIgnoreCase),
            sourceDisks.Overlaps(destinationDisks));
    }

    private static string? GetVolumeGuidPath(string path)
    {
        // Step one: the mount point that contains the path, such as the drive root of a folder.
        // Step two: that mount point's GUID name. Either failing gives null.
        var mountPoint = new StringBuilder(1024);
        if (!NativeMethods.GetVolumePathNameW(path, mountPoint, mountPoint.Capacity)) return null;
        var volumeName = new StringBuilder(1024);
        return NativeMethods.GetVolumeNameForVolumeMountPointW(mountPoint.ToString(), volumeName, volumeName.Capacity)
            ? volumeName.ToString()
            : null;
    }

    private static HashSet<uint>? GetDiskNumbers(string volumeGuidPath)
    {
        try
        {
            // The trailing backslash is removed so the volume itself is opened, not its root
            // directory.
            using var handle = File.OpenHandle(volumeGuidPath.TrimEnd('\\'), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // VOLUME_DISK_EXTENTS: número de extensiones y DISK_EXTENT de 24 bytes desde el offset 8.
            var output = new byte[8 + 24 * 64];
            if (!NativeMethods.DeviceIoControl(handle, NativeMethods.IoctlVolumeGetVolumeDiskExtents, null, 0, output, output.Length, out var returned, IntPtr.Zero))
                return null;
            var count = BitConverter.ToInt32(output, 0);
            var disks = new HashSet<uint>();
            // The disk number is the first 4 bytes of each 24-byte extent. For example, with count
            // 2 they are read at offsets 8 and 32, and never past the bytes returned.
            for (var i = 0; i < count && 8 + i * 24 + 4 <= returned; i++)
                disks.Add(BitConverter.ToUInt32(output, 8 + i * 24));
            return disks.Count > 0 ? disks : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
