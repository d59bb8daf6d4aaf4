/*
 * Runs the service startup sequence. It launches the authentication server in the background, then
 * blocks while waiting for the network and, when HDP info exists, for an HDP connection, before
 * migrating tokens signed by legacy keys. After that it starts the network-address and power-on
 * handlers (only when HDP info exists) and the periodic token refresh on separate tasks. It then
 * subscribes to address changes and runs quick setup if a helper is created. Because the waits can
 * block for many minutes, ServiceEvents runs this on a task.
 */
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Authentication;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using System.Net.NetworkInformation;

namespace Zenratec.Hdp.Timeback.Events
{
    internal class ServiceStartEventHandler : EventHandler
    {
        protected override void HandleInternal()
        {
            IAuthenticationService authService = Application.GetService<IAuthenticationService>();
            // The server task is not awaited, so it starts while the blocking waits below run.
            Task.Run(() => { authService.StartAuthServer(); });
            WaitNetworkReady();
            WaitHdpConnectionReady();
            UpdateTokensSignedByLegacyKey();
            if (HdpUtils.HasHdpInfo())
            {
                Task.Run(() =>
                {
                    new NetworkAddressChangeEventHandler().Handle();
                });
                Task.Run(() =>
                {
                    new PowerOnEventHandler().Handle();
                });
            }
            Task.Run(() =>
            {
                HdpTokenManager.PeriodicallyRefreshToken();
            });
            
            NetworkChange.NetworkAddressChanged += NetworkEvents.OnIpChanged;
            using QuickSetupHelper? helper = QuickSetupHelper.CreateInstance();
            if (helper == null)
            {
                return;
            }
            helper.Setup();
        }

        private void WaitNetworkReady()
        {
            // Makes 20 checks 30 seconds apart, waiting up to about 10 minutes, and then carries
            // on with a warning instead of failing.
            for (int i = 0; i < 20; i++)
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    return;
                }
                logger.LogDebug("Waiting network interface to become available...");
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
            logger.LogWarning("Waiting available network timed out.");
        }

        private void WaitHdpConnectionReady()
        {
            if (!HdpUtils.HasHdpInfo())
            {
                return;
            }
            // Uses the same 20 × 30 s bound; the counter starts at 1 so the retry log shows
            // attempt numbers 1 through 20.
            for (int i = 1; i <= 20; i++)
            {
                if (HdpUtils.TestConnection())
                {
                    return;
                }
                logger.LogDebug($"Unable to connect to HDP. Retry...({i})");
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
            logger.LogWarning("Failed to connect to HDP.");
        }

        private void UpdateTokensSignedByLegacyKey()
        {
            string[] keyPaths = JwtSecurityKey.GetLegacyKeyPaths();
            if (keyPaths.Length == 0)
            {
                return;
            }
            try
            {
                dynamic? inventory = HdpUtils.GetInventory();
                if (inventory == null)
                {
                    logger.LogInformation("No inventory needs to update tokens.");
                }
                else
                {
                    string id = inventory.uuid;
                    HdpUtils.UpdateInventoryTokens(id);
                    logger.LogInformation("Updated tokens of the inventory '" + id + "'.");
                }
            }
            catch (Exception e)
            {
                // Returning here skips the deletions, so the legacy keys remain for the next
                // start.
                logger.LogError(e, "Failed to update tokens signed by the legacy key.");
                return;
            }
            // Each deletion is tried on its own; one failure logs a warning and the loop moves on
            // to the next path.
            foreach (var path in keyPaths)
            {
                try
                {
                    File.Delete(path);
                    logger.LogInformation("Deleted the legacy key '" + path + "'.");
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Failed to delete the legacy key '" + path + "'.");
                }
            }
        }
    }
}
