using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Implements <see cref="ISystemService.GetIpAddress"/>.
/// </summary>
internal class GetIpAddressHelper
{
    private readonly GetIpAddressRequest request;
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new <see cref="GetIpAddressHelper"/> instance.
    /// </summary>
    /// <param name="request">The request data.</param>
    /// <param name="logger">The <see cref="ILogger"/> object.</param>
    public GetIpAddressHelper(GetIpAddressRequest request, ILogger logger)
    {
        this.request = request;
        this.logger = logger;
    }

    /// <summary>
    /// Gets the IP address.
    /// </summary>
    /// <returns>The <see cref="string"/> object.</returns>
    public string GetIpAddress()
    {
        // The address HDP reports is preferred only if it can really reach HDP; otherwise the
        // local route address is used.
        return GetInventoryIp() ?? GetLocalIpAddress();
    }

    /// <summary>
    /// Gets the IP address of the ZENRATEC device as seen by HDP.
    /// </summary>
    /// <returns>
    /// The IP address reported by the HDP Agent (success),
    /// <c>null</c> (failure).
    /// </returns>
    private string? GetInventoryIp()
    {
        if (request.NoInventory)
        {
            return null;
        }

        try
        {
            // Any failure here, including a missing inventory, falls back to the local address
            // instead of failing.
            var inventory = HdpUtils.GetInventory(null);
            if (inventory == null)
            {
                return null;
            }

            string? newIp = new InventoryIpChange(inventory).NewIp;
            return TestConnection(newIp) ? newIp : null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to get the inventory address.\n");
            return null;
        }
    }

    /// <summary>
    /// Check if the HDP API is accessible from the specified IP address.
    /// </summary>
    /// <param name="inventoryIp">The IP address to test.</param>
    /// <returns>
    /// <c>true</c> (can connect); otherwise, <c>false</c>.
    /// </returns>
    private bool TestConnection(string? inventoryIp)
    {
        if (inventoryIp is null)
        {
            return false;
        }

        using var ctx = new AppDbContext();
        // Assumes HDP info exists; if it is missing this throws outside the try, and
        // GetInventoryIp catches it.
        var url = new Uri(ctx.HdpInfo.SingleOrDefault()!.Url);
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding to the given address forces the connect out through that interface, which
            // proves the address can reach HDP.
            socket.Bind(new IPEndPoint(IPAddress.Parse(inventoryIp), 0));
            socket.Connect(url.Host, url.Port);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, $"Could not connect to {url} from {inventoryIp}.\n");
            return false;
        }
    }

    /// <summary>
    /// Gets the IP address the ZENRATEC device is using to talk to the HDP agent.
    /// </summary>
    /// <returns>The IP address the ZENRATEC device is using.</returns>
    private string GetLocalIpAddress()
    {
        // A UDP connect sends no packets; it only picks the route, which exposes the local address
        // the OS would use.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        // The port is not contacted; any port number would choose the same route.
        socket.Connect(request.Destination, 80);
        return ((IPEndPoint) socket.LocalEndPoint!).Address.ToString();
    }
}
