/*
 * Starts one broadcast worker per usable local IPv4 address and returns the shared queue that
 * every worker adds discovered devices to. All workers share one cancellation token, one queue and
 * one set of already-seen device ids, so a device answering on several interfaces is reported
 * once, and Stop ends every worker together. An address qualifies only when its adapter is up and
 * not loopback, the address is not loopback or link-local, and both test ports can be bound on it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zenratec.Hdp.Timeback.NasFinder;

internal class BroadcastDriver
{
    private Serilog.ILogger logger = LogManager.GetLogger();
    private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

    private BlockingCollection<NasInfo> nasInfoList = new BlockingCollection<NasInfo>();
    private ConcurrentDictionary<string, object> foundDevices = new ConcurrentDictionary<string, object>();

    public BlockingCollection<NasInfo> Start()
    {
        var addresses = GetIpAddresses();

        // Throwing here means no worker is started, so the caller never gets a queue.
        if (addresses.Count == 0)
        {
            throw new Exception("No available IP address to broadcast.");
        }

        foreach (var ip in addresses)
        {
            logger.Information($"Start broadcast from '{ip}'.");
            var cancelToken = cancelTokenSource.Token;

            var worker = new BroadcastWorker(nasInfoList, foundDevices, cancelToken);
            // Each worker runs on the thread pool and stays in its own receive loop until the
            // shared token is cancelled.
            Task.Run(() => worker.Run(ip), cancelToken);
        }

        return nasInfoList;
    }

    public void Stop()
    {
        cancelTokenSource.Cancel();
    }

    private List<IPAddress> GetIpAddresses()
    {
        var addresses = new List<IPAddress>();

        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                foreach (var item in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (item.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var ipAddress = item.Address.ToString();

                        // The 169.254. prefix is the IPv4 link-local range; these are skipped
                        // along with addresses whose ports cannot be bound.
                        if (ipAddress.Equals("127.0.0.1")
                            || ipAddress.StartsWith("169.254.")
                            || !TestIpAddress(item.Address))
                        {
                            continue;
                        }

                        addresses.Add(item.Address);
                    }
                }
            }
        }

        return addresses;
    }

    /// <summary>
    /// Any failure to bind either port gives false. Each test socket is closed straight away, so
    /// port 8097 is free again when the worker binds it.
    /// </summary>
    private bool TestIpAddress(IPAddress ip)
    {
        try
        {
            TryBindSocket(new IPEndPoint(ip, 8097));
            TryBindSocket(new IPEndPoint(ip, 9500));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void TryBindSocket(EndPoint endPoint)
    {
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            socket.Bind(endPoint);
            socket.Close();
        }
    }
}
