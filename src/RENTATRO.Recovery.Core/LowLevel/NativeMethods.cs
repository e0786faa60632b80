/*
 * Declares the kernel32 entry points and control codes used for raw volume access and volume
 * identity checks. SetLastError lets callers read the Win32 error through
 * Marshal.GetLastWin32Error after a failed call.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RENTATRO.Recovery.Core.LowLevel;

/// <summary>
/// Llamadas Win32 de bajo nivel. Solo se invocan detrás de <see cref="OperatingSystem.IsWindows"/>.
/// </summary>
internal static class NativeMethods
{
    internal const uint IoctlStorageQueryProperty = 0x002D1400;
    internal const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
    internal const uint FsctlGetVolumeBitmap = 0x0009006F;
    /// <summary>
    /// The only failure code ReadVolumeBitmap accepts: the output buffer was filled but more of the
    /// bitmap remains.
    /// </summary>
    internal const int ErrorMoreData = 234;

    /// <summary>
    /// Both buffers are plain byte arrays with explicit sizes, so callers build and parse the
    /// structures at fixed offsets themselves.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint ioControlCode,
        byte[]? inBuffer,
        int inBufferSize,
        byte[]? outBuffer,
        int outBufferSize,
        out int bytesReturned,
        IntPtr overlapped);

    /// <summary>
    /// Writes at most bufferLength characters into the builder, and callers pass the builder's
    /// capacity.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVolumeNameForVolumeMountPointW(string volumeMountPoint, StringBuilder volumeName, int bufferLength);
}
