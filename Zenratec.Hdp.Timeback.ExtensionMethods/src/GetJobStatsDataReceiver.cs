using System.Collections.Concurrent;
using System.IO.Pipes;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

/// <summary>
/// The named-pipe server of a <see cref="GetJobStatsTask"/>. Bareos writes the job statistics and
/// the job log to pipe "Zenratec.Hdp.TimeBack.JobStats.{job ID}", one line each; every line is
/// handed on through <see cref="ReceiveData"/>.
/// </summary>
internal class GetJobStatsDataReceiver(JobStatsArgs args) : IDataReceiver
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    private readonly BlockingCollection<string> chunks = new();
    private readonly CancellationTokenSource completion = new();

    public string PipeName { get; } = $"Zenratec.Hdp.TimeBack.JobStats.{args.JobId}";

    /// <summary>
    /// Setting it to true ends the pipe server; the chunks received so far are still handed on.
    /// </summary>
    public bool Completed
    {
        get => completion.IsCancellationRequested;
        set
        {
            if (value) completion.Cancel();
        }
    }

    public void Start()
    {
        // Each Bareos job of this job connects once and closes the pipe when it ends.
        var endedJobs = 0;
        try
        {
            while (!Completed)
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                server.WaitForConnectionAsync(completion.Token).GetAwaiter().GetResult();
                using var reader = new StreamReader(server);
                string line;
                while (!Completed && (line = reader.ReadLineAsync(completion.Token).AsTask().GetAwaiter().GetResult()) != null)
                {
                    chunks.Add(line);
                    // The job log indicates job completion with the Bareos job report.
                    if (line.Contains("Termination:"))
                    {
                        logger.Info($"Job log of job '{args.JobId}' indicates job completion.");
                        Completed = true;
                    }
                }

                // Bareos completes the job when all its Bareos jobs have ended.
                if (++endedJobs >= args.BareosJobs.Length)
                {
                    Completed = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Completed was set.
        }
        catch (Exception e)
        {
            logger.Error($"Failed to receive job stats of job '{args.JobId}'.", e);
        }
        finally
        {
            chunks.CompleteAdding();
            if (GetJobStats.ActiveTasks.TryGetValue(args.JobId, out var task) && task.Receiver == this)
            {
                GetJobStats.ActiveTasks.Remove(args.JobId);
            }

            logger.Info($"Stop getting job stats of job '{args.JobId}'.");
        }
    }

    public bool ReceiveData(ref string data)
    {
        return chunks.TryTake(out data, Timeout.Infinite);
    }
}
