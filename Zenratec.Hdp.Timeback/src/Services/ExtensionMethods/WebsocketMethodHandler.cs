/*
 * Runs a named method for a WebSocket client and streams its output back one message at a time.
 * GetTicketId reads one short text message from the socket. InvokeMethod pulls each chunk from the
 * method's receiver, sends it as one text message and waits for a reply before fetching the next.
 * Both methods use the same socket and block on the receive task's result, so the calling thread
 * is held until data arrives or the deadline passes.
 */
using System.Net.WebSockets;
using System.Text;

using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.ExtensionMethods;

/// <summary>
/// The class that handles websocket method invocation.
/// </summary>
/// <param name="webSocket">A <see cref="WebSocket"/> object to the client.</param>
/// <param name="logger">The logger.</param>
internal class WebsocketMethodHandler(WebSocket webSocket, ILogger logger)
{
    private WebSocket webSocket = webSocket;
    private ILogger logger = logger;

    /// <summary>
    /// Receives the ticket ID to invoke the request.
    /// </summary>
    /// <returns>The ticket ID.</returns>
    /// <exception cref="TimeoutException">The operation times out.</exception>
    public string GetTicketId()
    {
        // After 30 seconds the token cancels the pending receive, which surfaces as a
        // TaskCanceledException wrapped in the AggregateException caught below.
        var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var buffer = new byte[64];
        try
        {
            var result = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token).Result;
            // Only the bytes this receive delivered are decoded, at most 64, and surrounding
            // whitespace is trimmed.
            return Encoding.UTF8.GetString(buffer, 0, result.Count).Trim();
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            throw new TimeoutException("Receiving ticket id timed out.");
        }
    }

    /// <summary>
    /// Invokes a websocket method on the server.
    /// </summary>
    /// <param name="request">The request body.</param>
    public void InvokeMethod(WebsocketMethodInvocationRequest request)
    {
        logger.LogInformation($"Invoke websocket method '{request.Name}'.");
        logger.LogDebug(request.Args);
        var method = WebsocketMethods.GetMethod(request.Name);
        var receiver = method.Invoke(request.Args);
        // Placeholder only; ReceiveData overwrites it through the ref parameter on each pass.
        string data = default!;
        while (receiver.ReceiveData(ref data))
        {
            SendData(data);
            // Each chunk must be answered before the next is fetched. A close frame, an empty
            // reply or a minute of silence ends the invocation early, without the completion log.
            if (!ReceiveAck())
            {
                logger.LogInformation("ACK not received. Close the websocket connection.");
                return;
            }
        }

        logger.LogInformation($"Method '{request.Name}' invocation completed.");
    }

    private void SendData(string data)
    {
        var buffer = Encoding.UTF8.GetBytes(data);
        webSocket.SendAsync(new ArraySegment<byte>(buffer, 0, buffer.Length), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private bool ReceiveAck()
    {
        var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var buffer = new byte[64];
        try
        {
            var result = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token).Result;
            return result.MessageType != WebSocketMessageType.Close && result.Count > 0;
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            logger.LogWarning("Receiving ACK timed out.");
            return false;
        }
    }
}
