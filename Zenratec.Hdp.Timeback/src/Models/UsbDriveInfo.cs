/*
 * Describes one removable drive as returned by GetUsbDrives; the units of TotalSize are not fixed
 * here.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class UsbDriveInfo
{
    public int DiskNumber { get; set; }
    public string? ModelName { get; set; }
    public string? DriveLetter { get; set; }
    public long TotalSize { get; set; }
}
