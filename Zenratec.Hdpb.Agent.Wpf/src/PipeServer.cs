using System.Buffers;
using System.IO;
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32.SafeHandles;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;

namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// A host service dedicated for handling incoming <c>NamedPipeClientStream</c> requests.
/// </summary>
internal class PipeServer : IHostedService
{
    private ILogger logger = LogManager.GetLogger();
    private MessageQueue messageQueue = new();

    /// <summary>
    /// The user SID is part of the name, so each user's agent gets its own activation pipe.
    /// </summary>
    public static string ActivationPipeName
        => $"Zenratec.Hdpb.Agent.Wpf.Activate:{App.Sid}";
    /// <summary>
    /// IsReady only checks that this named event exists, meaning some ActivationLoop still holds
    /// it. It does not check whether the event is set.
    /// </summary>
    private static readonly string readyEventName
        = $"Zenratec.Hdpb.Agent.Wpf.Ready:{App.Sid}";

    /// <summary>
    /// Returns whether this pipe server is ready to receive messages.
    /// </summary>
    public static bool IsReady
        => EventWaitHandle.TryOpenExisting(readyEventName, out _);

    /// <summary>
    /// Starts the pipe server.
    /// </summary>
    public Task StartAsync(CancellationToken token)
    {
        // The loops are started without awaiting, so host startup is not blocked. The message loop
        // gets no token and runs until the process exits.
        _ = Task.Run(() => ActivationLoop(token), token);
        _ = Task.Run(() => HdpMessageLoop(token), token);
        _ = Task.Run(() => messageQueue.StartMessageLoop(), token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the pipe server.
    /// </summary>
    public Task StopAsync(CancellationToken token)
        => Task.CompletedTask;

    #region Pipe Server
    /// <summary>
    /// Handles incoming messages from the activation pipe.
    /// </summary>
    /// <remarks>
    /// This method will loop until the <see cref="CancellationToken"/>
    /// wants to cancel.
    /// </remarks>
    private async Task ActivationLoop(CancellationToken token)
    {
        using var readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, readyEventName);
        while (!token.IsCancellationRequested)
        {
            // A fresh server instance per connection handles one client at a time. Nothing is read
            // from it, because the connection itself is the signal.
            using var server = new NamedPipeServerStream(ActivationPipeName, PipeDirection.In);
            try
            {
                // The event is set only while the loop waits for a client and is reset once a
                // client connects.
                readyEvent.Set();
                await server.WaitForConnectionAsync(token);
                readyEvent.Reset();
                // The tray work runs off the loop, so listening resumes at once. The UI call is
                // marshaled to the UI thread.
                _ = Task.Run(() =>
                {
                    var trayIcon = App.GetService<TrayIcon>();
                    if (trayIcon.IsVisible)
                    {
                        WpfUtils.RunOnUIThread(trayIcon.ShowAtTrayArea);
                    }
                }, token);
            }
            catch (OperationCanceledException e)
            {
                logger.Debug("ActivationLoop cancelled.", e);
                break;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
    }

    /// <summary>
    /// Keeps listening and adds received messages to the message queue.
    /// </summary>
    /// <remarks>
    /// This method will loop until the <see cref="CancellationToken"/>
    /// wants to cancel.
    /// </remarks>
    private async Task HdpMessageLoop(CancellationToken token)
    {
        // This pipe is keyed by process ID, so senders must target this specific process.
        var pipeName = $"Zenratec.Hdpb.Agent.Wpf:{Environment.ProcessId}";
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipeName, PipeDirection.In);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server);
                // The read continues until the client closes its end, which gives one message per
                // connection.
                var message = await reader.ReadToEndAsync(token);
                messageQueue.AddMessage(message);
            }
            catch (OperationCanceledException e)
            {
                logger.Debug("HdpMessageLoop cancelled.", e);
                break;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
    }
    #endregion
}
