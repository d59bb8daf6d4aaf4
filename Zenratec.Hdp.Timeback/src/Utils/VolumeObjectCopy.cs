using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Zenratec.Hdp.Timeback.Utils;

partial class VolumeObject
{
    private static ILogger logger = Application.GetLogger<Win32Api>();

    private ManagementBaseObject WmiVolume;

    public VolumeObject(ManagementBaseObject wmiVolume)
    {
        WmiVolume = wmiVolume;
    }

    public VolumeInfo ToVolumeInfo()
    {
        // WMI boxes these sizes as ulong, so they must be unboxed as ulong before narrowing to
        // long. A missing value becomes 0 or false.
        var rc = new VolumeInfo
        {
            Guid = GetGuid(),
            Filesystem = GetFileSystem(),
            DriveLetter = GetDriveLetter(),
            Name = (string)WmiVolume["Label"] ?? "",
            Capacity = (long)(ulong)(WmiVolume["Capacity"] ?? 0UL),
            FreeSize = (long)(ulong)(WmiVolume["FreeSpace"] ?? 0UL),
            IsSystemVolume = (bool)(WmiVolume["SystemVolume"] ?? false),
        };

        // Only NTFS (code 1) gets compression, read-only state and mount folders; other file
        // systems keep the VolumeInfo defaults.
        if (rc.Filesystem == 1)
        {
            // Gain regular Win32 volume name (Such as \\?\Volume{...})
            string volumeName = (string)WmiVolume["DeviceID"];

            // Gain ntfs-related information
            rc.Compressed = (bool)WmiVolume["Compressed"];
            rc.IsReadOnly = Win32Api.IsVolumeReadOnly(volumeName);

            // Gain mounted folders
            rc.MountedFolders = GetMountedFolders(volumeName);
        }

        return rc;
    }

    public DiskExtent GetDiskExtent()
    {
        string volumeName = (string)WmiVolume["DeviceID"] ?? "";
        // A volume path ending in a backslash opens the root directory rather than the volume
        // device, so it is trimmed before CreateFile.
        if(volumeName.EndsWith('\\'))
            volumeName = volumeName[..^1];

        using var handle = Win32Api.CreateFile(volumeName);
        if (handle == null)
            return null;

        using var nativeBuffer = Win32Api.GetVolumeDiskExtents(handle);
        if (nativeBuffer == null)
        {
            logger.LogWarning("GetVolumeDiskExtents failed for " + volumeName + ".");
            return null;
        }

        var volumeDiskExtents = nativeBuffer.ToStructure<VOLUME_DISK_EXTENTS>();
        // A volume spanning several disks reports only its first disk and offset.
        var extent = volumeDiskExtents.Extents[0]; // Only cares about first extent
        return new DiskExtent
        {
            DiskNumber = (int)extent.DiskNumber,
            PartitionOffset = extent.StartingOffset,
        };
    }

    private string GetGuid()
    {
        // GUID (After removing prefix "\\?\Volume{" and postfix "}\")
        string deviceId = (string)WmiVolume["DeviceID"] ?? "";
        // For "\\?\Volume{abc}\" group 1 is "abc". A non-matching ID throws, which aborts
        // ToVolumeInfo.
        var match = VolumeNamePattern().Match(deviceId);
        if (!match.Success)
            throw new Exception("Got malformed volume device ID: " + deviceId);

        return match.Groups[1].ToString();
    }

    private int GetFileSystem()
    {
        // A null or unrecognised file system maps to -1.
        return ((string)WmiVolume["FileSystem"]) switch
        {
            "NTFS" => 1,
            "FAT32" => 2,
            _ => -1,
        };
    }

    private string GetDriveLetter()
    {
        string driveLetter = (string)WmiVolume["DriveLetter"];
        // Keeps only the letter, e.g. "C:" gives "C"; a null or empty value gives "".
        if (!string.IsNullOrEmpty(driveLetter))
            return driveLetter[..1];
        return "";
    }

    private string[] GetMountedFolders(string volumeName)
    {
        // Filter path list with regex to strip off external mount points
        return Win32Api.GetVolumePaths(volumeName)
                       .Where(path => MountedFolderPattern().IsMatch(path))
                       .ToArray();
    }

    [GeneratedRegex(".+Volume{(.+)}.")]
    private static partial Regex VolumeNamePattern();

    /// <summary>
    /// Needs at least one character after "X:\", so bare drive roots such as "D:\" are excluded.
    /// </summary>
    [GeneratedRegex(@"^([A-Z]):\\.+$")]
    private static partial Regex MountedFolderPattern();
}
