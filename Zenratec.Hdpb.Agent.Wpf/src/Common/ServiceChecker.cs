/*
 * Checks that the Windows service ZENRATEC_NetBak_PC_Agent is installed and running. If it is not,
 * shows an error box naming the service and shuts the WPF application down.
 */
using Zenratec.Hdpb.Agent.Wpf.Dialogs;
using CommonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Common.Strings;
using ButtonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Buttons.Strings;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

internal static class ServiceChecker
{
    private const string ServiceName = "ZENRATEC_NetBak_PC_Agent";

    public static void Check()
    {
        var service = System.ServiceProcess.ServiceController.GetServices()
            .FirstOrDefault(s => s.ServiceName == ServiceName);

        // A missing service and one that is stopped, paused or still starting are treated alike,
        // so only the Running status passes.
        if (service is null || service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
            ShowErrorAndShutdown();
    }

    public static void ShowErrorAndShutdown()
    {
        // The resource format string gets the service name as its argument, and the dialog offers
        // a single OK button.
        MessageBoxWindow.Show(new MessageBoxStyle
        {
            Icon = MessageBoxIcon.Error,
            Message = string.Format(CommonStrings.ServiceUnavailable, ServiceName),
            Button1 = new MessageBoxButtonStyle(ButtonStrings.OK, false, 80)
        });

        System.Windows.Application.Current.Shutdown();
    }
}
