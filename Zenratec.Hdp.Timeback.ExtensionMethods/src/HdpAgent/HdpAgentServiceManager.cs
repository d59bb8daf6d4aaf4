/*
 * Manages the agent's Windows service through the service controller, external tools and the
 * registry. RemoveService stops the service if it is running and deletes it with sc.exe.
 * InstallService creates the service with PowerShell's New-Service and then rewrites its registry
 * ImagePath. StartService starts the service and polls until it reports Running. Timeouts, nonzero
 * tool exit codes and a service that never reaches Running are raised as InvocationException, but
 * a failed stop during removal is only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Zenratec.Hdp.Logging;

namespace Zenratec.Hdp.Timeback.ExtensionMethods.HdpAgent;

internal static class HdpAgentServiceManager
{
    private static ILogger logger = LoggerFactory.GetLogger();
    private const string ServiceName = "ZENRATEC_HDP_Agent";

    public static void RemoveService()
    {
        // GetService returns null when the service is not installed, so removal then does nothing.
        using var service = GetService();
        if (service is null)
        {
            return;
        }

        logger.Info($"HDP Agent status: {service.Status}.");
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            logger.Info("Stop HDP Agent service.");
            try
            {
                // Stop only sends the request, so wait for Stopped before the delete runs.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch (Exception e)
            {
                // A stop failure, including a WaitForStatus timeout, is logged only, and the
                // delete is still attempted.
                logger.Warning("Failed to stop HDP Agent service.", e);
            }
        }

        logger.Info("Remove HDP Agent service.");
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "delete " + ServiceName,
                CreateNoWindow = true,
            },
        };
        process.Start();
        // Waits up to 10 seconds for sc.exe, and any nonzero exit code becomes an exception.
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
        logger.Info("Install service.");

        var filePath = Path.Combine(HdpAgentUtils.ProgramDir, "hdp-agent-service.exe");
        // The backslash-escaped quotes survive the process command line as literal quotes, so
        // PowerShell receives the display name, description and binary path, which contain spaces,
        // as single arguments.
        var commandLine = @"New-Service -Name ZENRATEC_HDP_Agent -DisplayName \""ZENRATEC HDP Agent\"" -Description \""ZENRATEC HDP Agent Service\"" -BinaryPathName \""" + filePath + @"\"" -StartupType Automatic";
        
        // PowerShell is started from an absolute path under the system drive rather than being
        // looked up on PATH.
        var path = Environment.GetEnvironmentVariable("SystemDrive") + @"\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = commandLine,
                CreateNoWindow = true,
            },
        };
        process.Start();
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            throw new InvocationException("Creating HDP Agent service timed out.");
        }
        if (process.ExitCode != 0)
        {
            throw new InvocationException($"Failed to create HDP Agent service. Exit code: {process.ExitCode}.");
        }

        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The key is opened writable in the 64-bit view, and the null-forgiving operator assumes
        // New-Service has just created it; if the key is absent, the next line throws.
        using var key = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ZENRATEC_HDP_Agent", true)!;
        // Wraps the executable path in quotes so that the space in Program Files stays part of one
        // path.
        key.SetValue("ImagePath", "\"" + filePath + "\"", RegistryValueKind.ExpandString);
    }

    public static void StartService()
    {
        // Assumes the service is installed; a null result throws on the status check.
        using var service = GetService()!;
        // Any status other than Stopped or Running, such as a pending or paused state, is handled
        // by the next branch, which stops the service and then starts it.
        if (service.Status == ServiceControllerStatus.Stopped)
        {
            logger.Info("Start HDP Agent service.");
            service.Start();
        }
        else if (service.Status != ServiceControllerStatus.Running)
        {
            logger.Warning($"Found unexpected service status: {service.Status}.");
            // Start fails unless the service has reached Stopped.
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            service.Start();
        }

        // Polls at most 10 times, one second apart, so the wait lasts about 10 seconds; each
        // attempt calls GetService again to read the status.
        for (var i = 0; i < 10; i++)
        {
            if (GetService()!.Status == ServiceControllerStatus.Running)
            {
                return;
            }
            logger.Debug("Waiting HDP Agent service ready...");
            Thread.Sleep(1000);
        }
        throw new InvocationException("Waiting HDP Agent service timed out.");
    }

    public static ServiceController? GetService()
    {
        // Searches all installed services with a case-sensitive name match and returns the first
        // match, or null if no service matches.
        foreach (var controller in ServiceController.GetServices())
        {
            if (controller.ServiceName.Equals(ServiceName))
            {
                return controller;
            }
        }
        return null;
    }
}
