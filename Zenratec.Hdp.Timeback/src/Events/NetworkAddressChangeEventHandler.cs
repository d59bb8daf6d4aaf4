/*
 * Reacts to a network address change by probing the HDP API, then checking whether the inventory's
 * IP has changed and reporting any new address to HDP. HandleInternal drives the sequence.
 * TriggerRouteUpdate throws after three failed probes, which stops the handling before the
 * inventory is read. UpdateInventory sends a PUT through the proxy service and throws on a failed
 * response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Events;

internal class NetworkAddressChangeEventHandler : EventHandler
{
    protected override void HandleInternal()
    {
        if (!HdpUtils.HasHdpInfo())
        {
            logger.LogDebug("Skip handling network address change event: no HDP info.");

            return;
        }

        // The handler blocks this thread for ten seconds before the probe and ten more after it,
        // so at least twenty seconds pass before the inventory is read.
        Thread.Sleep(TimeSpan.FromSeconds(10));

        TriggerRouteUpdate();

        Thread.Sleep(TimeSpan.FromSeconds(10));

        var inventory = HdpUtils.GetInventory();

        if (inventory == null)
        {
            logger.LogDebug("Skip handling network address change event: no inventory.");
            return;
        }

        var change = new InventoryIpChange(inventory);

        if (change.OriginalIp == change.NewIp)
        {
            logger.LogInformation($"Inventory IP ({change.OriginalIp}) has not changed.");

            return;
        }

        var ipAddress = change.NewIp;

        // An empty new IP means the adapter lost its address. In manual route mode the handler
        // stops here; otherwise it uses a fallback address.
        if (string.IsNullOrEmpty(ipAddress))
        {
            logger.LogWarning($"Adapter <{change.NetAdapter.Name}> lost connection.");

            if (inventory.route_mode == (int) InventoryRouteMode.Manual)
            {
                logger.LogInformation("Skip handling adapter disconnected event for manual network configuration.");

                return;
            }

            ipAddress = GetDefaultIpAddress();
        }

        logger.LogInformation($"Inventory IP changed: '{change.OriginalIp}' -> '{ipAddress}'.");

        UpdateInventory(inventory, ipAddress);
    }

    private void TriggerRouteUpdate()
    {
        var client = new HdpApiClient
        {
            Endpoint = "/swagger.json",
            Timeout = 5
        };

        // The probe makes up to three attempts with no delay between them. The first GET that
        // succeeds returns.
        for (var i = 1; i <= 3; i++)
        {
            try
            {
                logger.LogInformation($"Probing HDP... ({i}/3)");

                client.Get();

                logger.LogInformation("HDP is reachable.");

                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to probe HDP.");
            }
        }

        throw new Exception("Unable to connect to HDP.");
    }

    private string GetDefaultIpAddress()
    {
        using var context = new AppDbContext();

        // SingleOrDefault throws if more than one HdpInfo row exists.
        var hdpInfo = context.HdpInfo.SingleOrDefault();

        var uri = new Uri(hdpInfo.Url);

        // Connecting a UDP socket sends no packets; it only makes the OS pick a route.
        // LocalEndPoint then holds the local IPv4 address used to reach the HDP host.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);

        socket.Connect(uri.Host, 80);

        var hostEndPoint = socket.LocalEndPoint as IPEndPoint;

        return hostEndPoint.Address.ToString();
    }

    private void UpdateInventory(dynamic inventory, string ipAddress)
    {
        var hdpProxyService = Application.GetService<Services.Interfaces.IHdpProxyService>();

        // The route_mode value is sent back unchanged, so only the address is updated.
        var request = new HdpApiRequest
        {
            Method = "PUT",
            Endpoint = $"/timeback/inventories/{((string) inventory.uuid)}/networks",
            Payload = JsonSerializer.Serialize(new
            {
                route_mode = (int) inventory.route_mode,
                address = ipAddress
            })
        };

        var response = hdpProxyService.InvokeApi(request);

        if (!response.IsSuccess)
        {
            throw new Exception(response.ToString());
        }
    }
}
