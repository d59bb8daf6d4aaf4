namespace Zenratec.Hdpb.Agent.Wpf.Common;

/// <summary>
/// A workload of the management server, read from its snake_case JSON, e.g.
/// <c>{"uuid": "...", "status": 3}</c>.
/// </summary>
public record Workload
{
    public required string Uuid { get; init; }

    public JobStatus Status { get; init; }
}

/// <summary>
/// The status of the workload's backup job, sent by the server as its number; Unknown and Fatal
/// are also set by the app itself.
/// </summary>
public enum JobStatus
{
    Unknown,
    NotStarted,
    Queued,
    Running,
    NetworkReconnecting,
    Success,
    Warning,
    Error,
    Stopped,
    Disabled,
    Fatal,
}
