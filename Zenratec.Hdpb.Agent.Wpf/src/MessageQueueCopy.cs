/*
 * Takes JSON messages, queues them and dispatches them one at a time by header to the event
 * handler or the job statistics handler. AddMessage only enqueues into a thread-safe
 * BlockingCollection, and StartMessageLoop consumes it. Both handlers share one view model and one
 * ConnectionMonitor.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Status;

namespace Zenratec.Hdpb.Agent.Wpf;

internal class MessageQueue
{
    private record Message(string Header, string Body);

    private readonly ConnectionMonitor mMonitor;
    private readonly BlockingCollection<Message> mQueue = [];
    private readonly ILogger mLogger = LogManager.GetLogger();
    /// <summary>
    /// Snake-case lower naming binds the record's Header and Body to the JSON keys header and body.
    /// </summary>
    private readonly JsonSerializerOptions mJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HdpEventHandler mHdpEventHandler;
    private readonly JobStatisticsHandler mJobStatsHandler;

    public MessageQueue()
    {
        var viewModel = App.GetService<BackupStatusWindow>().ViewModel;
        mMonitor = new ConnectionMonitor(viewModel);
        mHdpEventHandler = new HdpEventHandler(viewModel, mMonitor);
        mJobStatsHandler = new JobStatisticsHandler(viewModel, mMonitor);
    }

    public void AddMessage(string message)
    {
        try
        {
            mLogger.Debug($"Received message: {message}");
            // Malformed JSON throws here, so the message is logged and dropped instead of queued.
            mQueue.Add(JsonSerializer.Deserialize<Message>(message, mJsonOptions)!);
        }
        catch (Exception)
        {
            mLogger.Error($"Invalid message: {message}");
        }
    }

    public async Task StartMessageLoop()
    {
        while (true)
        {
            try
            {
                // Take blocks the thread until a message arrives. Each handler is awaited before
                // the next Take, so messages are handled in arrival order.
                var msg = mQueue.Take();
                await GetMessageHandler(msg.Header).Handle(msg.Body);
            }
            catch (Exception e)
            {
                // Any failure, including an unknown header, is logged and the loop keeps running.
                mLogger.Error(e.ToString());
            }
        }
    }

    private IMessageHandler GetMessageHandler(string header)
    {
        return header switch
        {
            "event" => mHdpEventHandler,
            "job-statistics" => mJobStatsHandler,
            _ => throw new ArgumentException($"Invalid message header: {header}"),
        };
    }
}
