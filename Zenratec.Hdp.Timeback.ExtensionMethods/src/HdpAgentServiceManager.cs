/*
 * Manages the Windows service that hosts the HDP agent through ServiceController, sc.exe and
 * PowerShell. InstallService creates the service with New-Service and then rewrites its ImagePath
 * quoted; StartService starts it and polls until it reports Running; RemoveService stops it and
 * deletes it with sc.exe. Each step looks the service up again through GetService, so no
 * controller is kept between calls. When an external tool times out or exits with a nonzero code,
 * the method throws InvocationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal static class HdpAgentServiceManager
{
    /// <summary>
    /// The service's identity: it is the -Name given to New-Service and the key name under Services
    /// in the registry.
    /// </summary>
    private const string ServiceName = "ZENRATEC_HDP_Agent";
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    /// <summary>
    /// Returns quietly when the service is not registered; a failed stop is only logged, so the
    /// delete is still attempted.
    /// </summary>
    public static void RemoveService()
    {
        using var service = GetService();
        if (service == null)
        {
            return;
        }

        logger.Info($"HDP Agent status: {service.Status}.");
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            logger.Info("Stop HDP Agent service.");
            // If service process is not exited, Windows will prevent hdp-agent process from exiting.
            try
            {
                // Stop only sends the request; WaitForStatus blocks up to 30 seconds and throws if
                // Stopped is not reached, which the catch below logs.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                logger.Warning("Failed to stop HDP Agent service.", e);
            }
        }

        logger.Info("Remove HDP Agent service.");
        // The delete argument spells the service name out instead of using ServiceName, so a
        // rename must change both.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = @"delete ZENRATEC_HDP_Agent",
                CreateNoWindow = true
            }
        };
        process.Start();
        // sc.exe gets 10000 ms; a timeout and a nonzero exit code both throw, so the caller learns
        // the service may still exist.
        if (!process.WaitForExit(10000))
        {
            throw new InvocationException("Removing HDP Agent service timed out.");
        }

        if (process.ExitCode != 0)
        {
            throw new InvocationException($"Failed to remove HDP Agent service. Exit code: {process.ExitCode}.");
        }
    }

    public static void InstallService()
    {
        // New-Service uses '"' to escape space. And double escape is needed because the script is embedded as a string value.
        logger.Info("Install service.");
        var exe = Path.Combine(HdpAgentUtils.ProgramDir, "hdp-agent-service.exe");
        // Example: with exe C:\Program Files\A\hdp-agent-service.exe the argument holds
        // \"C:\Program Files\A\hdp-agent-service.exe\", which reaches PowerShell as one quoted
        // value.
        var arguments =
            $"New-Service -Name {ServiceName} -DisplayName \\\"ZENRATEC HDP Agent\\\" -Description \\\"ZENRATEC HDP Agent Service\\\" -BinaryPathName \\\"{exe}\\\" -StartupType Automatic";
        // SystemDrive is, for example, C:, which gives
        // C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe without relying on PATH.
        var powerShell = Environment.GetEnvironmentVariable("SystemDrive") +
                         "\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = powerShell,
                Arguments = arguments,
                CreateNoWindow = true
            }
        };
        process.Start();
        // Both the 30-second timeout and a nonzero exit code throw before the registry is touched.
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            throw new InvocationException("Creating HDP Agent service timed out.");
        }

        if (process.ExitCode != 0)
        {
            throw new InvocationException($"Failed to create HDP Agent service. Exit code: {process.ExitCode}.");
        }

        // Make sure the service executable path is quoted in registry.
        using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var subKey = rootKey.OpenSubKey(@$"SYSTEM\CurrentControlSet\Services\{ServiceName}", true);
        subKey.SetValue("ImagePath", $"\"{exe}\"", RegistryValueKind.ExpandString);
    }

    /// <summary>
    /// Requires a registered service, as GetService's result is used without a null check; any
    /// status other than Stopped or Running is answered with a full stop and start.
    /// </summary>
    public static void StartService()
    {
        using var service = GetService();
        if (service.Status == ServiceControllerStatus.Stopped)
        {
            logger.Info("Start HDP Agent service.");
            service.Start();
        }
        else if (service.Status != ServiceControllerStatus.Running)
        {
            // If service status can't be controlled, stop and start it.
            logger.Warning($"Found unexpected service status: {service.Status}.");
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            service.Start();
        }

        // Wait for service to be ready. service.WaitForStatus(ServiceControllerStatus.Running) doesn't work.
        const int timeout = 10;
        // Checks once a second, giving about 10 seconds; a new controller is taken on each pass so
        // the status read is current.
        for (var i = 0; i < timeout; i++)
        {
            if (GetService().Status == ServiceControllerStatus.Running)
            {
                return;
            }

            logger.Debug($"Waiting HDP Agent service ready...");
            Thread.Sleep(1000);
        }

        throw new InvocationException("Waiting HDP Agent service timed out.");
    }

    /// <summary>
    /// Uses case-sensitive Equals and returns the first match, or null when no service has the
    /// name.
    /// </summary>
    public static ServiceController GetService()
    {
        foreach (var service in ServiceController.GetServices())
        {
            if (service.ServiceName.Equals(ServiceName))
            {
                return service;
            }
        }

        return null;
    }
}
