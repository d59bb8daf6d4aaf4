/*
 * Runs once at service start and launches the authentication server in the background. It then
 * waits for the network and, when HDP info is stored, for an HDP connection. After that it fires
 * the initial network and power-on events, starts the periodic token refresh, subscribes to
 * address changes, and runs quick-setup if one is available.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Events;

/// <summary>
/// Handle timeback startup events.
/// </summary>
internal class ServiceStartEventHandler : EventHandler
{
    protected override void HandleInternal()
    {
        var authService = Application.GetService<IAuthenticationService>();
        // Started before the waits so the auth server is up while startup blocks, which can take
        // up to about 20 minutes.
        Task.Run(authService.StartAuthServer);


        // Check service availability if HDP is registered.
        WaitNetworkReady();
        WaitHdpConnectionReady();

        // Trigger initial events.
        if (HdpUtils.HasHdpInfo())
        {
            Task.Run(() => new NetworkAddressChangeEventHandler().Handle());
            Task.Run(() => new PowerOnEventHandler().Handle());
        }
        Task.Run(HdpTokenManager.PeriodicallyRefreshToken);

        // Register event notifications.
        NetworkChange.NetworkAddressChanged += NetworkEvents.OnIpChanged;

        // Run quick-setup if available.
        using var qs = QuickSetupHelper.CreateInstance();
        // The using declaration disposes the helper when HandleInternal returns, after Setup has
        // run.
        if (qs == null)
            return;

        qs.Setup();
    }

    private void WaitNetworkReady()
    {
        // Makes up to 20 checks, sleeping 30 seconds after each failure, so about 10 minutes in
        // all. On timeout, startup continues with a warning.
        for (var i = 0; i < 20; ++i)
        {
            if (NetworkInterface.GetIsNetworkAvailable())
                return;

            logger.LogDebug("Waiting network interface to become available...");
            Thread.Sleep(TimeSpan.FromSeconds(30));
        }

        logger.LogWarning("Waiting available network timed out.");
    }

    private void WaitHdpConnectionReady()
    {
        if (!HdpUtils.HasHdpInfo())
            return;

        for (var i = 1; i <= 20; ++i)
        {
            if (HdpUtils.TestConnection())
                return;
            else
                logger.LogDebug($"Unable to connect to HDP. Retry...({i})");
            Thread.Sleep(TimeSpan.FromSeconds(30));
        }

        logger.LogWarning("Failed to connect to HDP.");
    }
}
