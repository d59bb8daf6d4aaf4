/*
 * Wraps one Win32_DiskDrive WMI record together with a Win32Disk opened by the same Index, and
 * merges them into a DiskInfo. Identity, model and sector size come from WMI. Size, unique ID,
 * offline state and the partition layout come from the device queries in Win32Disk. Partitions are
 * handed out as PartitionObject instances tied to that Win32Disk.
 */
using System.Management;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;
using Zenratec.Hdp.Timeback.Utils.Windows;

namespace Zenratec.Hdp.Timeback.Utils;

#pragma warning disable CA1822 // Mark members as static

internal class DiskObject
{
    private ManagementBaseObject disk;
    private Win32Disk win32Disk;

    public DiskObject(ManagementBaseObject wmiDisk)
    {
        this.disk = wmiDisk;
        // Creating the Win32Disk opens the physical drive and runs its device queries once, here
        // at construction.
        this.win32Disk = new Win32Disk((UInt32)this.disk["Index"]);
    }

    public DiskInfo ToDiskInfo()
    {
        return new DiskInfo()
        {
            Number = (int)(UInt32)this.disk["Index"],
            SectorSize = (int)(UInt32)(this.disk["BytesPerSector"] ?? 0u),

            DeviceId = (string)this.disk["PNPDeviceID"],
            ModelName = (string)(this.disk["Model"] ?? string.Empty),

            DiskType = this.GetDiskType(),
            IsExternal = this.IsExternalDisk(),

            Size = this.win32Disk.Size,
            UniqueId = this.win32Disk.UniqueId,

            State = this.GetDiskState(),
            VirtualDiskLocation = this.GetVirtualDiskLocation(),
        };
    }

    public PartitionObject[] GetPartitions()
    {
        // partition number > 0
        return this.win32Disk.Partitions
            .Where(x => x.PartitionNumber != 0)
            .Select(x => new PartitionObject(this.win32Disk, x))
            .ToArray();
    }

    private int GetDiskType()
    {
        // The dynamic check runs first, so a dynamic disk is reported as dynamic whatever its
        // media type.
        if (this.win32Disk.IsDynamicDisk() == true)
        {
            return (int)DiskTypeEnum.DYNAMIC_DISK;
        }

        string mediaType = ((string)(this.disk["MediaType"] ?? string.Empty)).ToLower();
        if (mediaType.Contains("hard disk media"))
        {
            return (int)DiskTypeEnum.HARD_DISK;
        }
        else if (mediaType.Contains("removable media"))
        {
            return (int)DiskTypeEnum.REMOVABLE_RIGID_DISK;
        }

        return (int)DiskTypeEnum.UNKNOWN;
    }

    private bool IsExternalDisk()
    {
        string mediaType = ((string)(this.disk["MediaType"] ?? string.Empty)).ToLower();
        return mediaType.Contains("external hard disk");
    }

    private int GetDiskState()
    {
        // IsOffline stays null when the attributes query failed, and that case maps to UNKNOWN.
        return this.win32Disk.IsOffline switch
        {
            true => (int)DiskStateEnum.OFFLINE,
            false => (int)DiskStateEnum.ONLINE,
            _ => (int)DiskStateEnum.UNKNOWN,
        };
    }

    private string GetVirtualDiskLocation()
    {
        string model = ((string)(this.disk["Model"] ?? string.Empty)).ToLower();
        if (model.Contains("virtual disk") == false)
        {
            return string.Empty;
        }

        UInt32 diskIndex = (UInt32)this.disk["Index"];
        var msftDisks = Wmi.Invoke($"SELECT * FROM MSFT_Disk WHERE Number = {diskIndex}", "root/Microsoft/Windows/Storage");
        // The location is used only when exactly one MSFT_Disk matches; no match or several
        // matches give an empty string.
        if (msftDisks.Length == 1)
        {
            return (string)msftDisks[0]["Location"] ?? string.Empty;
        }

        return string.Empty;
    }
}
