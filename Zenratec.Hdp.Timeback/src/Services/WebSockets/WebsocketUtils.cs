/*
 * Closes and disposes a WebSocket for any caller. A null socket is ignored, the close handshake is
 * attempted only on an open socket and is waited on for at most five seconds, and the socket is
 * disposed even when closing throws.
 */
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Globals;

namespace Zenratec.Hdp.Timeback.Services.WebSockets;

internal static class WebsocketUtils
{
    public static void CloseConnection(WebSocket? webSocket)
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

    private static ILogger logger = Application.GetLogger<WebSocketService>();
}
