/*
 * A websocket method call takes two steps. PrepareWebsocketInvocation stores the request and
 * returns its ticket. InvokeWebsocketMethod then reads that ticket from the socket, looks up the
 * request and runs it. One request manager per service instance holds the pending requests between
 * the two calls.
 */
using System.Net.WebSockets;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Services.WebSockets;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Keeps the websocket method requests from their preparation until a websocket redeems the ticket.
/// </summary>
public class ExtensionMethodService : IExtensionMethodService
{
    private readonly ILogger<ExtensionMethodService> logger;
    private readonly WebsocketRequestManager requestManager;

    public ExtensionMethodService(ILogger<ExtensionMethodService> logger)
    {
        this.logger = logger;
        requestManager = new WebsocketRequestManager(logger);
    }

    public string PrepareWebsocketInvocation(WebsocketMethodInvocationRequest request)
    {
        return requestManager.NewRequest(request);
    }

    public void InvokeWebsocketMethod(WebSocket webSocket)
    {
        var handler = new WebsocketMethodHandler(webSocket, logger);
        // A missing or unknown ticket and a failing method are only logged. The connection is
        // closed in every case.
        try
        {
            var request = requestManager.GetRequest(handler.GetTicketId());
            handler.InvokeMethod(request);
        }
        catch (Exception e)
        {
            logger.LogError(e.ToString());
        }
        finally
        {
            WebsocketUtils.CloseConnection(webSocket);
        }
    }
}
