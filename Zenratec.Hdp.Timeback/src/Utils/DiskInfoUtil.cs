/*
 * Builds the sorted list of disk descriptions by joining two WMI queries: physical disks from
 * Win32_DiskDrive and volumes from Win32_Volume. Volumes are indexed by their disk extent. Each
 * partition of a listed disk looks up its volume by the same disk number and offset pair. Disks,
 * and the partitions within each disk, are sorted by Number before being returned.
 */
using System.Management;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils;

#pragma warning disable CA1822 // Mark members as static

internal class DiskInfoUtil
{
    public static DiskInfo[] GetDiskInfoList()
    {
        List<DiskObject> diskList = GetDiskList();
        Dictionary<DiskExtent, VolumeObject> volumeMap = GetVolumeMap();
        List<DiskInfo> result = [];

        foreach (var disk in diskList)
        {
            var diskResult = disk.ToDiskInfo();
            // Hard disks without a unique ID are left out entirely, together with their
            // partitions.
            if (diskResult.DiskType == (int)DiskTypeEnum.HARD_DISK && string.IsNullOrEmpty(diskResult.UniqueId) == true)
            {
                continue;
            }

            result.Add(diskResult);

            switch (diskResult.DiskType)
            {
                // Partitions are listed only for disks of a non-negative type that is not dynamic;
                // other disks get no partition list assigned here.
                case >= 0 and not (int)DiskTypeEnum.DYNAMIC_DISK:
                    List<PartitionInfo> partitionList = [];
                    foreach (var partition in disk.GetPartitions())
                    {
                        var partitionResult = partition.ToPartitionInfo();
                        partitionList.Add(partitionResult);

                        DiskExtent diskExtent = partition.GetDiskExtent();
                        // A partition whose extent matches no volume keeps Volume unset.
                        if (volumeMap.TryGetValue(diskExtent, out VolumeObject? volume))
                        {
                            partitionResult.Volume = volume.ToVolumeInfo();
                        }
                    }

                    diskResult.Partitions = [.. partitionList.OrderBy(x => x.Number)];
                    break;
            }
        }

        return [.. result.OrderBy(x => x.Number)];
    }

    private static List<DiskObject> GetDiskList()
    {
        List<DiskObject> result = [];
        using var diskSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
        using var disks = diskSearcher.Get();
        foreach (var obj in disks)
        {
            var diskObject = new DiskObject(obj);
            result.Add(diskObject);
        }

        return result;
    }

    private static Dictionary<DiskExtent, VolumeObject> GetVolumeMap()
    {
        Dictionary<DiskExtent, VolumeObject> result = [];
        using var volumeSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
        using var volumes = volumeSearcher.Get();
        foreach (var obj in volumes)
        {
            var volumeObject = new VolumeObject(obj);
            DiskExtent diskExtent = volumeObject.GetDiskExtent();

            if (diskExtent != null)
            {
                // If two volumes report the same extent, the later one replaces the earlier.
                result[diskExtent] = volumeObject;
            }
        }

        return result;
    }
}
