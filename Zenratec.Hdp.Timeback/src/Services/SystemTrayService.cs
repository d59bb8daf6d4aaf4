/*
 * Queues tray messages from any thread and sends them one at a time, in arrival order, from a
 * background loop that the constructor starts.
 */
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using System.Collections.Concurrent;

namespace Zenratec.Hdp.Timeback.Services;

public class SystemTrayService : ISystemTrayService
{
    private ILogger logger;
    private SystemTrayPipeClient pipeClient;

    private BlockingCollection<SystemTrayMessage> queue = [];

    public SystemTrayService(ILogger<SystemTrayService> logger)
    {
        this.logger = logger;
        pipeClient = new(logger);

        // The loop is never awaited and never exits, so it runs for the life of the service.
        Task.Run(ProcessMessagesAsync);
    }

    public void PushEvent(HdpEvent e)
    {
        // The body is the event's numeric value as text; an event whose value is 3 is sent as "3".
        var message = new SystemTrayMessage
        {
            Header = "event",
            Body = $"{(int)e}",
        };
        queue.Add(message);
    }

    public void SendJobStatistics(string data)
    {
        var message = new SystemTrayMessage
        {
            Header = "job-statistics",
            Body = data,
        };
        queue.Add(message);
    }

    private async Task ProcessMessagesAsync()
    {
        while (true)
        {
            try
            {
                // Blocks a pool thread until a message arrives; send errors are logged and the
                // loop carries on with the next message.
                if (queue.TryTake(out var message, Timeout.Infinite))
                {
                    await pipeClient.WriteMessageAsync(message);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
        }
    }
}
