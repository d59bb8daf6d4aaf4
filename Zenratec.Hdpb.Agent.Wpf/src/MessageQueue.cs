/*
 * Buffers JSON messages and processes them one at a time on a single consumer loop. AddMessage
 * parses each text into a header and body and enqueues it. StartMessageLoop takes messages in
 * arrival order, picks a handler by header and awaits it before taking the next. Both handlers
 * share one connection monitor and the status window's view model.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Status;

namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// Handles messages delivered by <see cref="PipeServer"/>.
/// </summary>
internal class MessageQueue
{
    private ILogger logger = LogManager.GetLogger();
    private ConnectionMonitor monitor;
    private HdpEventHandler hdpEventHandler;
    private JobStatisticsHandler jobStatsHandler;

    private BlockingCollection<Message> queue = new();
    /// <summary>
    /// Snake-case naming maps the JSON keys header and body onto the Message record's properties.
    /// </summary>
    private JsonSerializerOptions jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public MessageQueue()
    {
        var viewModel = App.GetService<BackupStatusWindow>().ViewModel;
        monitor = new ConnectionMonitor(viewModel);
        hdpEventHandler = new HdpEventHandler(viewModel, monitor);
        jobStatsHandler = new JobStatisticsHandler(viewModel, monitor);
    }

    public void AddMessage(string message)
    {
        try
        {
            logger.Debug($"Received message: {message}");
            queue.Add(JsonSerializer.Deserialize<Message>(message, jsonOptions));
        }
        catch (Exception)
        {
            // Malformed text is logged and dropped, so it is not queued.
            logger.Error($"Invalid message: {message}");
        }
    }

    public async Task StartMessageLoop()
    {
        while (true)
        {
            try
            {
                // Take blocks the running thread until a message arrives; a handler failure or
                // unknown header is logged and the loop continues.
                var message = queue.Take();
                var handler = GetMessageHandler(message.Header);
                await handler.Handle(message.Body);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
    }

    #region Message Handler
    private IMessageHandler GetMessageHandler(string header)
        => header switch
        {
            "event" => hdpEventHandler,
            "job-statistics" => jobStatsHandler,
            _ => throw new ArgumentException($"Invalid message header: {header}")
        };
    #endregion

    private record Message(string Header, string Body);
}
