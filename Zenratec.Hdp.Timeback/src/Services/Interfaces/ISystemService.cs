/*
 * Declares the system operations that SystemController forwards to. They cover network and IP
 * queries, directory listing, product-id failover, routing rules, connection tests, scheduled
 * tasks, the update manager and power settings and state. The controller switches on
 * RoutingRuleError and UpdateManagerError to choose responses; Misc has no case of its own there
 * and falls to the default branch.
 */
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum RoutingRuleError
    {
        RuleAlreadyExist,
        AdapterNotFound,
        RuleNotFound,
        Misc,
    }

    public enum UpdateManagerError
    {
        AlreadyRunning,
    }

    /// <summary>
    /// Reset takes the value 1 implicitly, following KeepAwake = 0.
    /// </summary>
    public enum PowerState
    {
        KeepAwake = 0,
        Reset,
    }

    public interface ISystemService
    {
        string GetIpAddress(GetIpAddressRequest request);
        VersionInfo GetVersionInfo();
        DeviceInfo GetDeviceInfo();
        NetworkAdapterInfo[] GetNetworkAdapters();
        DirectoryEntry[] GetDirectoryEntries(string path);
        FileEntry[] GetFileEntries(string path);
        string EnableProductIdFailover(string productId);
        void AddRoutingRule(AddRoutingRuleRequest request);
        void DeleteRoutingRule(string destination);
        Task<TestConnectionStatus> TestConnectionAsync(string ipAddress, int port);
        void AddScheduledTask(AddScheduledTaskRequest request);
        void DeleteAllScheduledTasks();
        void RunUpdateManager(string args);
        PowerSettings GetPowerSettings();
        void SetPowerState(PowerState state);
    }
}
