/*
 * Declares reading the version and drivers, installing a driver by file name, running a Wpeutil
 * command and setting a network adapter.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public interface IBmrService
    {
        VersionInfo GetVersion();
        DriverInfo[] GetDrivers();
        void InstallDriver(string fileName);
        void ExecuteWpeutil(string command);
        void SetNetworkAdapter(SetNetworkRequest request);
    }
}
