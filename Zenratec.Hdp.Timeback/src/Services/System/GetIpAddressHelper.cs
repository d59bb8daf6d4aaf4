using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.System;

internal class GetIpAddressHelper(GetIpAddressRequest request, ILogger logger)
{
    /// <summary>
    /// Prefers the inventory address, but only if the Management Console can be reached from it.
    /// Otherwise it falls back to the address the OS would route through.
    /// </summary>
    public string GetIpAddress() => GetInventoryIp() ?? GetLocalIpAddress();

    /// <summary>
    /// Get the host IP address that is registered in the HDP environment.
    /// </summary>
    private string? GetInventoryIp()
    {
        if (request.NoInventory) return null;

        try
        {
            var inventoryIp = new IpChangeEventHandler(logger).Handle(false);
            return TestConnection(inventoryIp!) ? inventoryIp : null;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to get the inventory address.\n");
            return null;
        }
    }

    private bool TestConnection(string inventoryIp)
    {
        if (inventoryIp is null) return false;

        /*
         Connections to a remote host are done via a local address, as a remote host may only accept
         connections from a set of pre-defined IP addresses. To account for this, the agent 
         tries to connect the Management Console through the local inventory IP address.
         */
        using var db = new AppDbContext();
        
        // Assumes exactly one HdpInfo row. Single throws if there are more, and a missing row
        // fails on .Url.
        var remoteUri = new Uri(db.HdpInfo.SingleOrDefault()!.Url);

        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Port 0 lets the OS pick an ephemeral port, while the source address stays fixed to
            // the inventory IP.
            socket.Bind(new IPEndPoint(IPAddress.Parse(inventoryIp), 0));
            socket.Connect(remoteUri.Host, remoteUri.Port);
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, $"Could not connect to {remoteUri} from {inventoryIp}.\n");
            return false;
        }
    }

    /// <summary>
    /// Get the auto-assigned local ipv4 address based on routing protocol.
    /// </summary>
    private string? GetLocalIpAddress()
    {
        // Connecting a UDP socket sends no datagram. It only makes the OS choose a route, which
        // fills in LocalEndPoint with the local address for that route.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        socket.Connect(request.Destination, 80);
        return (socket.LocalEndPoint as IPEndPoint)!.Address.ToString();
    }
}
