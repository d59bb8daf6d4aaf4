/*
 * Serves one websocket method invocation. It reads a ticket id from the client, then streams data
 * from a named method, sends each chunk to the client and waits for an acknowledgement before
 * fetching the next. GetTicketId and ReceiveAck block on ReceiveAsync with 30-second and
 * one-minute timeouts. Results of get-job-stats are also passed to the system tray service.
 */
using System;
using System.Text;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

internal class WebsocketMethodHandler
{
    private WebSocket webSocket;
    private ILogger logger;
    private ISystemTrayService systemTrayService;

    public WebsocketMethodHandler(WebSocket webSocket, ILogger logger)
    {
        this.webSocket = webSocket;
        this.logger = logger;
        this.systemTrayService = Application.GetService<ISystemTrayService>();
    }

    /// <summary>
    /// Reads a single receive of at most 64 bytes and trims it. Blocking on Result wraps failures
    /// in AggregateException; only a cancelled receive becomes TimeoutException, and other errors
    /// propagate.
    /// </summary>
    public string GetTicketId()
    {
        var cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var buffer = new byte[64];

        try
        {
            var receiveTask = this.webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationSource.Token);
            var result = receiveTask.Result;
            return Encoding.UTF8.GetString(buffer, 0, result.Count).Trim();
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            throw new TimeoutException("Receiving ticket id timed out.");
        }
    }

    public void InvokeMethod(WebsocketMethodInvocationRequest request)
    {
        this.logger.LogInformation($"Invoke websocket method '{request.Name}'.");
        this.logger.LogDebug(request.Args);

        // Start to receive data from HDP.
        var receiver = WebsocketMethods.GetMethod(request.Name).Invoke(request.Args);
        // Placeholder that ReceiveData fills through the ref argument.
        var data = default(string)!;

        do
        {
            // ReceiveData returning false means the method has no more data, which ends the
            // invocation normally.
            if (receiver.ReceiveData(ref data))
            {
                SendSystemTray(request.Name, data);
                SendData(data);
            }
            else
            {
                // No data, complete.
                this.logger.LogInformation($"Method '{request.Name}' invocation completed.");
                return;
            }
        }
        while (this.ReceiveAck());

        // Reached when the acknowledgement times out, arrives as a close frame or is empty.
        this.logger.LogInformation($"ACK not received. Close the websocket connection.");
    }

    private void SendSystemTray(string methodName, string data)
    {
        if (methodName.Equals("get-job-stats"))
        {
            // Send job statistics to system tray.
            this.systemTrayService.SendJobStatistics(data);
        }
    }

    private void SendData(string data)
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        _ = this.webSocket.SendAsync(new ArraySegment<byte>(bytes, 0, bytes.Length), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private bool ReceiveAck()
    {
        var cancellationSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var buffer = new byte[64];

        try
        {
            var receiveTask = this.webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationSource.Token);
            var result = receiveTask.Result;
            // Any non-empty, non-close message counts as an acknowledgement; its content is not
            // read.
            return result.MessageType != WebSocketMessageType.Close && result.Count != 0;
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            this.logger.LogWarning("Receiving ACK timed out.");
            return false;
        }
    }
}
