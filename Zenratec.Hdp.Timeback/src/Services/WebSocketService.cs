/*
 * The constructor starts a background thread that runs the local handler's message loop.
 * HandleLocalWebSocket registers a connection with that handler and reads from it until it closes.
 * PushEvent and CloseAllConnections go through the same handler. A NAS search runs on its own
 * socket through a separate driver.
 */
using System.Net.WebSockets;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Services.WebSockets;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// One local connection receives the events; a newer connection replaces it.
/// </summary>
public class WebSocketService : IWebSocketService
{
    private readonly ILogger<WebSocketService> logger;
    private readonly LocalWebSocketHandler localHandler;

    public WebSocketService(ILogger<WebSocketService> logger)
    {
        this.logger = logger;
        localHandler = new LocalWebSocketHandler(logger);
        // A background thread does not keep the process alive at shutdown.
        new Thread(localHandler.HandleMessages) { IsBackground = true }.Start();
    }

    public async Task HandleLocalWebSocket(WebSocket ws)
    {
        localHandler.CreateConnection(ws);
        // Receives until the client closes (or a newer connection closes this one).
        var buffer = new byte[1024];
        try
        {
            // Received data is discarded; the loop only watches for the close handshake.
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answering the client's close completes the handshake, so the state leaves
                    // Open and the loop ends.
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        catch (Exception e)
        {
            // An aborted socket or a failed receive ends the connection, and it is logged as
            // information, not as an error.
            logger.LogInformation("Websocket connection ended. " + e.Message);
        }
    }

    public void SearchNas(WebSocket ws)
    {
        new NasFinderDriver(ws).HandleMessages();
    }

    public void PushEvent(HdpEvent e)
    {
        localHandler.PushEvent(e);
    }

    public void CloseAllConnections()
    {
        localHandler.CloseConnection();
    }
}
