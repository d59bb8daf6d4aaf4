/*
 * Wraps one WMI volume object and turns its properties into a VolumeInfo or a DiskExtent.
 * ToVolumeInfo reads the wrapped object's fields and, only for NTFS volumes, also asks Win32Api
 * for read-only state and mount paths. GetDiskExtent opens the volume device through Win32Api and
 * reads its disk extents.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils
{
    partial class VolumeObject
    {
        private ManagementBaseObject WmiVolume;

        /// <summary>
        /// Logs under the Win32Api category.
        /// </summary>
        static ILogger logger = Application.GetLogger<Win32Api>();

        public VolumeObject (ManagementBaseObject wmiVolume)
        {
            WmiVolume = wmiVolume;
        }

        public VolumeInfo ToVolumeInfo ()
        {
            // Missing Capacity or FreeSpace becomes 0; each is unboxed as ulong before the cast to
            // long.
            var volume = new VolumeInfo
            {
                Guid = GetGuid (),
                Filesystem = GetFileSystem (),
                DriveLetter = GetDriveLetter (),
                Name = (string)WmiVolume ["Label"] ?? "",
                Capacity = (long)(ulong)(WmiVolume ["Capacity"] ?? 0UL),
                FreeSize = (long)(ulong)(WmiVolume ["FreeSpace"] ?? 0UL),
                IsSystemVolume = (bool)(WmiVolume ["SystemVolume"] ?? false)
            };

            // Code 1 is NTFS as mapped in GetFileSystem; other file systems leave these three
            // fields unset.
            if (volume.Filesystem == 1)
            {
                var name = (string)WmiVolume ["DeviceID"];

                volume.Compressed = (bool)WmiVolume ["Compressed"];
                volume.IsReadOnly = Win32Api.IsVolumeReadOnly (name);
                volume.MountedFolders = GetMountedFolders (name);
            }

            return volume;
        }

        public DiskExtent? GetDiskExtent ()
        {
            var deviceId = (string)WmiVolume ["DeviceID"] ?? "";

            // The trailing backslash is dropped before the device is opened.
            if (deviceId.EndsWith ('\\'))
            {
                deviceId = deviceId [0..^1];
            }

            using SafeHandle? fileHandle = Win32Api.CreateFile (deviceId);

            // Both open and query failures return null; only the query failure is logged.
            if (fileHandle == null)
            {
                return null;
            }

            using NativeBuffer? extents = Win32Api.GetVolumeDiskExtents (fileHandle);

            if (extents == null)
            {
                logger.LogWarning ("GetVolumeDiskExtents failed for " + deviceId + ".");
                return null;
            }

            var structure = extents.ToStructure<VOLUME_DISK_EXTENTS> ();
            // Only the first extent is used, so a volume spanning several disks reports just one.
            var diskExtent = structure.Extents [0];

            return new DiskExtent
            {
                DiskNumber = (int)diskExtent.DiskNumber,
                PartitionOffset = diskExtent.StartingOffset
            };
        }

        private string GetGuid ()
        {
            var name = (string)WmiVolume ["DeviceID"] ?? "";
            // Captures the text inside the braces, so "\\?\Volume{X}\" yields "X"; a non-matching
            // ID throws.
            var match = VolumeNamePattern ().Match (name);

            if (!match.Success)
            {
                throw new Exception ("Got malformed volume device ID: " + name);
            }

            return match.Groups [1].ToString ();
        }

        private int GetFileSystem ()
        {
            // Any value other than NTFS or FAT32, including null, maps to -1.
            return (string)WmiVolume ["FileSystem"] switch
            {
                "NTFS" => 1,
                "FAT32" => 2,
                _ => -1,
            };
        }

        private string GetDriveLetter ()
        {
            var path = (string)WmiVolume ["DriveLetter"];

            if (!string.IsNullOrEmpty (path))
            {
                // Keeps only the letter, so "C:" becomes "C".
                return path [0..1];
            }

            return "";
        }

        private string [] GetMountedFolders (string volumeName)
        {
            // Keeps paths below a drive root, such as "C:\Mount\", and drops bare roots like
            // "C:\".
            return Win32Api.GetVolumePaths(volumeName)
                .Where (path => MountedFolderPattern().IsMatch(path))
                .ToArray();
        }

        [GeneratedRegex(@".+Volume{(.+)}.")]
        private static partial Regex VolumeNamePattern();

        [GeneratedRegex(@"^([A-Z]):\\.+$")]
        private static partial Regex MountedFolderPattern();
    }
}
