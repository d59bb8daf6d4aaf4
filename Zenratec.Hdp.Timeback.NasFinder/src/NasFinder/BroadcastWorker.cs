/*
 * Broadcasts a fixed discovery datagram from one local address and turns each reply into a NasInfo
 * until the shared token is cancelled. Replies are decoded by PacketDataParser. The shared id set
 * lets only the first reply per device through, across all workers, and accepted results go into
 * the queue read by NasFinder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace Zenratec.Hdp.Timeback.NasFinder;

internal class BroadcastWorker
{
    private readonly BlockingCollection<NasInfo> nasInfoList;
    private readonly ConcurrentDictionary<string, object> foundDevices;
    private readonly CancellationToken cancelToken;
    private ILogger logger;

    public BroadcastWorker(BlockingCollection<NasInfo> nasInfoList, ConcurrentDictionary<string, object> foundDevices, CancellationToken cancelToken)
    {
        this.nasInfoList = nasInfoList;
        this.foundDevices = foundDevices;
        this.cancelToken = cancelToken;
        logger = LogManager.GetLogger();
    }

    public void Run(IPAddress ip)
    {
        var bindPoint = new IPEndPoint(ip, 8097);
        // The socket is bound to the local address on the same port it broadcasts to, and the same
        // socket receives the replies.
        var remotePoint = new IPEndPoint(IPAddress.Broadcast, 8097);

        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            socket.Bind(bindPoint);

            var datagram = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x43, 0x6C,
                0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x25, 0x04
            };

            // The request goes out three times in a row; duplicate replies from this are dropped
            // by the device-id check.
            for (int i = 0; i < 3; i++)
            {
                socket.SendTo(datagram, remotePoint);
            }

            while (!cancelToken.IsCancellationRequested)
            {
                EndPoint endPoint = bindPoint;
                // Poll waits only 2 microseconds, so the token is checked again almost at once
                // when nothing has arrived.
                var state = socket.Poll(2, SelectMode.SelectRead);
                if (state == true)
                {
                    var nasInfo = ReceiveMessage(socket, ref endPoint);
                    if (nasInfo != null)
                    {
                        nasInfoList.Add(nasInfo);
                    }
                }
            }

            socket.Close();
        }
    }

    private NasInfo? ReceiveMessage(Socket socket, ref EndPoint endPoint)
    {
        try
        {
            var datagram = new byte[4096];
            int length = socket.ReceiveFrom(datagram, ref endPoint);
            if (length <= 100)
            {
                return null;
            }

            var parser = new PacketDataParser(datagram);

            var deviceId = parser.ParseHeader();

            // TryAdd fails when a reply on any worker already claimed this id. The id stays
            // claimed even if this reply is rejected later, so a device dropped for having no
            // adapters is not reported again.
            if (deviceId == null || !foundDevices.TryAdd(deviceId, null!))
            {
                return null;
            }

            // Records start after a 16-byte header. Each call moves index past one
            // tag-length-value record until it reaches the received length.
            int index = 16;
            while (index < length)
            {
                parser.ParseNextData(ref index);
            }

            var nasInfo = parser.GetResult();

            if (nasInfo.NetworkAdapters.Length == 0)
            {
                logger.Debug($"No network adapters were found for the NAS: {nasInfo}");
                return null;
            }


            nasInfo.Identifier = deviceId;
            logger.Debug($"Found NAS: {nasInfo.ToString()}");
            return nasInfo;
        }
        catch (FirmwareNotSupportException)
        {
            logger.Information($"Firmware not supported: {endPoint}.");
            return null;
        }
        catch (Exception e)
        {
            // ReceiveFrom has filled endPoint with the sender. A parse error discards only this
            // reply, and the loop keeps running.
            logger.Debug(e, $"Discarded {endPoint}.");
            return null;
        }
    }
}
