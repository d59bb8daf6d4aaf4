/*
 * Stops the VSS service and the agent service if they are running, then starts the agent service
 * again. A failed stop is only logged, while a failed start throws to the caller.
 */
using System;
using System.ServiceProcess;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class RestartService : IMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public string Invoke(string args)
    {
        StopService("VSS");
        StopService("ZENRATEC_HDP_Agent");
        StartService("ZENRATEC_HDP_Agent");
        return null;
    }

    private void StopService(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status != ServiceControllerStatus.Running)
            {
                return;
            }

            logger.Info($"Stop {name} service.");
            service.Stop();
            // Waits up to 30 seconds for Stopped. If it times out, the exception is caught below
            // and logged as a failed stop.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        catch (Exception e)
        {
            logger.Warning($"Failed to stop {name} service.", e);
        }
    }

    private void StartService(string name)
    {
        using var service = new ServiceController(name);
        if (service.Status != ServiceControllerStatus.Running)
        {
            logger.Info($"Start {name} service.");
            service.Start();
        }
    }
}
