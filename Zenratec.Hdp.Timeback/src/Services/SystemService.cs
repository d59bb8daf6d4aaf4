using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Utils.PInvoke;
using Zenratec.Hdp.Timeback.Utils.Windows;
using TaskScheduler = Zenratec.Hdp.Timeback.Utils.Windows.TaskScheduler;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// The system service.
/// </summary>
public class SystemService : ISystemService
{
    private readonly ILogger<SystemService> logger;
    private PowerStateHelper powerStateHelper;

    /// <summary>
    /// Initializes a new <see cref="SystemService"/> instance.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger"/> object.</param>
    public SystemService(ILogger<SystemService> logger)
    {
        this.logger = logger;
        powerStateHelper = new(logger);
    }

    /// <summary>
    /// Gets the IP address.
    /// </summary>
    /// <param name="request">The request data.</param>
    /// <returns>The <see cref="string"/> object.</returns>
    public string GetIpAddress(GetIpAddressRequest request)
    {
        var helper = new GetIpAddressHelper(request, logger);
        return helper.GetIpAddress();
    }

    /// <summary>
    /// Gets the version info.
    /// </summary>
    /// <returns>
    /// A <see cref="VersionInfo"/> object.
    /// </returns>
    public VersionInfo GetVersionInfo()
    {
        return InfoUtil.GetVersionInfo(false);
    }

    /// <summary>
    /// Gets the device info.
    /// </summary>
    /// <returns>The device info.</returns>
    public DeviceInfo GetDeviceInfo()
    {
        return new()
        {
            NetworkAdapters = GetNetworkAdapters(),
            DeviceName = InfoUtil.GetDeviceName(),
            OsName = InfoUtil.GetOsName(),
            ProductId = SystemProductId.Value,
            ProductIdStatus = SystemProductId.Status,
            Timeback = InfoUtil.GetVersionInfo(false),
            Disks = DiskInfoUtil.GetDiskInfoList(),
            TimezoneOffset = TimeUtils.GetTimeZoneOffset(),
        };
    }

    /// <summary>
    /// Gets information for each network adapter.
    /// </summary>
    /// <returns>An array of <see cref="NetworkAdapterInfo"/>.</returns>
    public NetworkAdapterInfo[] GetNetworkAdapters()
    {
        var helper = new NetworkAdapterInfoHelper();
        // Adapters without IPv4 addresses or without a known caption come back null and are
        // removed here.
        return NetworkUtils.GetAvailableNetworkInterfaces()
            .Select(helper.GetNetworkAdapterInfo)
            .Where(x => x != null)
            .ToArray();
    }

    /// <summary>
    /// Gets the sub entries of a folder.
    /// </summary>
    /// <param name="path">The folder path.</param>
    /// <returns>An array of <see cref="DirectoryEntry"/>.</returns>
    public DirectoryEntry[] GetDirectoryEntries(string path)
    {
        // Unreadable subfolders count as having no children, so one locked folder does not fail
        // the whole listing.
        static bool HasSubdir(DirectoryInfo dir)
        {
            try
            {
                return dir.GetDirectories().Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        var entries = new List<DirectoryEntry>();
        try
        {
            foreach (var item in new DirectoryInfo(path).EnumerateDirectories())
            {
                entries.Add(new(item.Name, HasSubdir(item)));
            }
        }
        catch (Exception)
        {
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Gets the files of a folder.
    /// </summary>
    /// <param name="path">The folder path.</param>
    /// <returns>An array of <see cref="FileEntry"/>.</returns>
    public FileEntry[] GetFileEntries(string path)
    {
        var entries = new List<FileEntry>();
        try
        {
            foreach (var item in new DirectoryInfo(path).EnumerateFiles())
            {
                entries.Add(new(item.Name));
            }
        }
        catch (Exception)
        {
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Sets the product id for failover.
    /// </summary>
    /// <param name="productId">The product id.</param>
    /// <returns>The failover product id.</returns>
    public string EnableProductIdFailover(string productId)
    {
        // An empty input gets a new random GUID, so every failover call ends with a usable id.
        if (string.IsNullOrEmpty(productId))
        {
            productId = Guid.NewGuid().ToString();
        }
        // CreateSubKey opens the key if it exists or creates it, and writes to HKLM need
        // administrator rights.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENRATEC\HDP");
        key.SetValue("EnableSystemProductIdFailover", 1, RegistryValueKind.DWord);
        key.SetValue("SystemProductId", productId, RegistryValueKind.String);
        logger.LogInformation($"Assigned a failover product id to '{productId}'.");
        return productId;
    }

    /// <summary>
    /// Adds a persistent routing rule.
    /// </summary>
    /// <param name="request">
    /// A <see cref="AddRoutingRuleRequest"/> object that specifies the routing rule to add.
    /// </param>
    public void AddRoutingRule(AddRoutingRuleRequest request)
    {
        var helper = new RoutingRuleHelper(logger);
        helper.Add(request);
    }

    /// <summary>
    /// Deletes a persistent routing rule.
    /// </summary>
    /// <param name="destination">
    /// The destination network or host to delete the route for.
    /// </param>
    public void DeleteRoutingRule(string destination)
    {
        var helper = new RoutingRuleHelper(logger);
        helper.Delete(destination);
    }

    /// <summary>
    /// Tests the connection to the specified remote endpoint.
    /// </summary>
    /// <param name="ipAddress">The remote address to connect.</param>
    /// <param name="port">The remote port to connect.</param>
    /// <returns>A <see cref="TestConnectionStatus"/> enum value.</returns>
    public async Task<TestConnectionStatus> TestConnectionAsync(string ipAddress, int port)
    {
        var helper = new TestConnectionHelper(logger);
        return await helper.TryConnectAsync(ipAddress, port);
    }

    /// <summary>
    /// Adds a scheduled task.
    /// </summary>
    /// <param name="request">The task settings.</param>
    public void AddScheduledTask(AddScheduledTaskRequest request)
    {
        // Triggers that fail Validate are silently dropped, so a task can be created with fewer
        // triggers than requested, or none.
        var triggers = request
            .Triggers
            .Select(x => x.Deserialize())
            .Where(x => x.Validate())
            .ToArray();
        TaskScheduler.CreateTask(request.Template, triggers);
    }

    /// <summary>
    /// Deletes all scheduled tasks.
    /// </summary>
    public void DeleteAllScheduledTasks()
    {
        TaskScheduler.DeleteAllTasks();
    }

    /// <summary>
    /// Runs the upgrade manager.
    /// </summary>
    /// <param name="args">
    /// The arguments to pass to the command line of the upgrade manager.
    /// </param>
    /// <exception cref="UpdateManagerException">
    /// Another instance of the upgrade manager is already running.
    /// </exception>
    public void RunUpdateManager(string args)
    {
        var pid = RunUpdateManagerHelper.GetProcessId();
        // Only one update manager may run at a time; a positive pid means one is running.
        if (pid > 0)
        {
            var message = $"Another instance is already running. (pid={pid})";
            throw new UpdateManagerException(UpdateManagerError.AlreadyRunning, message);
        }

        pid = new RunUpdateManagerHelper().Run(args);
        logger.LogInformation($"Update manager started. (pid={pid})");
    }

    /// <summary>
    /// Gets the power settings.
    /// </summary>
    /// <returns>A <see cref="PowerSettings"/> object.</returns>
    public PowerSettings GetPowerSettings()
    {
        // Both values come from the native helper as they are; no unit conversion is done here.
        Win32Api.GetPowerIdleTimeout(out int sleep, out int hibernate);
        return new()
        {
            IdleTimeout = new()
            {
                Sleep = sleep,
                Hibernate = hibernate,
            },
        };
    }

    /// <summary>
    /// Sets the power state.
    /// </summary>
    /// <param name="state">The power state.</param>
    public void SetPowerState(PowerState state)
    {
        powerStateHelper.SetState(state);
    }
}
