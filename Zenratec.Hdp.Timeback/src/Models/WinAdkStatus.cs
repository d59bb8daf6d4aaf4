/*
 * Two flags, WinAdk and WinPe, returned by GetAdkStatus.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class WinAdkStatus
{
    public bool WinAdk { get; set; }
    public bool WinPe { get; set; }
}
