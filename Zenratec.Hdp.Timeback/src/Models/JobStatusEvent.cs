namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// A job status sent by HDP; values start at 1, so a missing field matches no status or action.
/// </summary>
public class JobStatusEvent
{
    public JobStatus Status { get; set; }

    public JobAction Action { get; set; }
}

public enum JobStatus
{
    Completed = 1,
    CompletedWithException = 2,
}

public enum JobAction
{
    Shutdown = 1,
    Suspend = 2,
}
