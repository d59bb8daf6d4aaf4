using System;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class Uninstall : IAsynchronousMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    private string args;

    /// <summary>
    /// Without an agent service, local files are removed directly. Otherwise removal happens only
    /// when the uninstall task reports success. The finally block resets the status on every path,
    /// including exceptions.
    /// </summary>
    public string Invoke(string args)
    {
        this.args = args;
        try
        {
            if (HdpAgentServiceManager.GetService() == null)
            {
                RemoveHdpAgent();
            }
            // Do not uninstall plugins if hdp-agent.exe does not exist. In some cases, legacy TimeBack agent
            // may be uninstalled even if the uninstallation is failed. Uninstalling plugins on local host
            // may uninstall some plugins installed on other devices.
            else if (StartUninstallTask())
            {
                RemoveHdpAgent();
            }

            return null;
        }
        finally
        {
            // Reset uninstall status in registry in case an error code may be left in Windows registry.
            // This may be occurred on devices upgraded from legacy TimeBack.
            var keyPath = @"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent\Uninstall";
            using var regkey = Registry.LocalMachine.CreateSubKey(keyPath, true);
            regkey.SetValue("Status", 0, RegistryValueKind.DWord);
        }
    }

    public void PostResult(bool success, string output)
    {
        logger.Info($"PostResult({success}, {output}).");
        new CallbackHelper(JsonSerializer.Deserialize<CallbackArgs>(args)).PostResult(success, output);
    }

    /// <summary>
    /// Returns true only for Status 0. The old key is deleted first so a stale status is never
    /// read. The key is polled once a second for 60 s. The first time the key exists, its Status
    /// decides, and a missing value reads as -1.
    /// </summary>
    private bool StartUninstallTask()
    {
        logger.Info("Start to uninstall Bareos and Timeback plugin.");

        const string key = @"SOFTWARE\ZENRATEC\HDP\SoftwareManager\Uninstall";
        using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        rootKey.DeleteSubKeyTree(key, false);
        var ticket = JsonSerializer.Serialize(new
        {
            action = "uninstall",
            id = "timeback"
        });
        HdpAgentServiceManager.StartService();
        HdpAgentUtils.WriteTicket(ticket);

        // Wait up to one minute for the uninstall task to respond.
        for (var i = 1; i <= 60; i++)
        {
            logger.Debug($"Waiting uninstall task to complete...({i})");
            Thread.Sleep(1000);
            using var regKey = rootKey.OpenSubKey(key);
            if (regKey == null)
            {
                continue;
            }

            var code = regKey.GetValue("Status", -1);
            return code.Equals(0);
        }

        throw new InvocationException("Uninstall task timed out.");
    }

    private void RemoveHdpAgent()
    {
        logger.Info("Start to uninstall HDP Agent.");
        // Continue to uninstall HDP Agent even if it fails to remove service.
        SilentExecutor.Run(
        [
            HdpAgentServiceManager.RemoveService,
            HdpAgentUtils.RemoveProgramFiles,
            HdpAgentUtils.RemoveProgramData
        ]);
    }
}
