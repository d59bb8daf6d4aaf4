/*
 * Forwards HdpEvent values to a single local WebSocket client. PushEvent queues events while a
 * connection is open, and HandleMessages drains the queue forever and sends each event, so it
 * blocks whichever thread calls it. CreateConnection closes any earlier socket before replacing
 * it.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Events;

namespace Zenratec.Hdp.Timeback.Services.WebSockets;

internal class LocalWebSocketHandler
{
    public LocalWebSocketHandler(ILogger<WebSocketService> logger)
    {
        this.logger = logger;
        queue = new BlockingCollection<HdpEvent>();
    }

    /// <summary>
    /// Synchronized locks on the instance, so two concurrent calls cannot interleave closing the
    /// old socket and storing the new one.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void CreateConnection(WebSocket ws)
    {
        if (webSocket is not null) CloseConnection();

        logger.LogInformation("New websocket connection established.");
        webSocket = ws;
    }

    public void HandleMessages()
    {
        while (true)
        {
            var e = queue.Take();

            logger.LogInformation($"Received event: {e}.");

            try
            {
                // Each event goes out as one binary frame of four bytes, holding the enum's int
                // value in the machine's byte order.
                var message = BitConverter.GetBytes((int)e);
                webSocket!.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true,
                    CancellationToken.None).Wait();
            }
            catch (Exception ex)
            {
                // A failed send is logged and that event is dropped, while the loop keeps serving
                // later events.
                logger.LogError(ex.ToString());
            }
        }
    }

    public void PushEvent(HdpEvent e)
    {
        // The socket state is checked when the event is pushed, and the event is dropped when no
        // socket exists or the socket is not open.
        if (webSocket?.State != WebSocketState.Open)
        {
            logger.LogInformation($"Discarded event {e}. No active connection.");
            return;
        }

        queue.Add(e);
    }

    public void CloseConnection()
    {
        if (webSocket is null) return;

        try
        {
            if (webSocket.State == WebSocketState.Open)
            {
                webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, webSocket.CloseStatusDescription,
                        CancellationToken.None)
                    .Wait(TimeSpan.FromSeconds(5));
            }

            logger.LogInformation("Closed websocket connection.");
        }
        catch (Exception e)
        {
            logger.LogWarning("Failed to close websocket. " + e);
        }
        finally
        {
            webSocket.Dispose();
        }
    }

    private ILogger<WebSocketService> logger;

    private readonly BlockingCollection<HdpEvent> queue;
    private WebSocket? webSocket;
}
