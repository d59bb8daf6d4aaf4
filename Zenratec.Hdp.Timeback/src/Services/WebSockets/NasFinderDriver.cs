/*
 * Runs one NAS discovery session over a WebSocket. Each NAS that NasFinder reports is sent to the
 * client as snake_case JSON text, while the receive loop keeps the session alive. The client must
 * send continue within each 60-second window. A close frame, a timeout or any other error ends the
 * loop, stops the finder and closes the socket.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.NasFinder;

namespace Zenratec.Hdp.Timeback.Services.WebSockets;

internal class NasFinderDriver
{
    public NasFinderDriver(WebSocket webSocket)
    {
        this.webSocket = webSocket;
        logger = Application.GetLogger<NasFinderDriver>();
        // The source cancels itself after Timeout, and this is what ends a session with a silent
        // client.
        cancelToken = new CancellationTokenSource(Timeout);
        jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    }

    public void HandleMessages()
    {
        var finder = new NasFinder.NasFinder();
        finder.NasFound += OnNasFound;
        finder.Start();

        try
        {
            while (!cancelToken.Token.IsCancellationRequested) ReceiveMessage();
        }
        catch (Exception e)
        {
            logger.LogError(e.ToString());
        }
        finally
        {
            finder.Stop();
            WebsocketUtils.CloseConnection(webSocket);
        }
    }

    private void ReceiveMessage()
    {
        var buffer = new byte[1024];

        try
        {
            // Blocking on Result wraps failures in AggregateException. Only cancellation is
            // handled here, and any other error reaches HandleMessages and ends the session.
            var result = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancelToken.Token).Result;
            if (result.MessageType == WebSocketMessageType.Close)
            {
                logger.LogInformation("Websocket closed.");
                cancelToken.Cancel();
                return;
            }

            // Only the bytes from this receive call are decoded, at most 1024 of them.
            var command = Encoding.UTF8.GetString(buffer, 0, result.Count).Trim();
            // A continue starts a new 60-second window, and the loop condition reads the new
            // source. For example, continue sent at 50 seconds moves the deadline to 110 seconds.
            if (command.Equals("continue"))
                cancelToken = new CancellationTokenSource(Timeout);
            else
                logger.LogWarning("Undefined command: '" + command + "'.");
        }
        catch (AggregateException e) when (e.InnerException is TaskCanceledException)
        {
            logger.LogInformation("Receiving command timed out.");
            cancelToken.Cancel();
        }
    }

    private void OnNasFound(NasInfo nas)
    {
        // Serialisation uses snake_case names, and the send blocks until the frame has gone out.
        var json = JsonSerializer.Serialize(nas, jsonOptions);
        var message = Encoding.UTF8.GetBytes(json);
        webSocket.SendAsync(new ArraySegment<byte>(message, 0, message.Length), WebSocketMessageType.Text, true,
            CancellationToken.None).Wait();
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly WebSocket webSocket;
    private readonly ILogger logger;
    private CancellationTokenSource cancelToken;
    private readonly JsonSerializerOptions jsonOptions;
}
