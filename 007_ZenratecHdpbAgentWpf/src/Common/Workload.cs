using System.Text.Json.Serialization;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

/// <summary>
/// A workload of the management server, read from its snake_case JSON, e.g.
/// <c>{"uuid": "...", "status": "running"}</c>.
/// </summary>
public record Workload
{
    public required string Uuid { get; init; }

    public JobStatus Status { get; init; }
}

/// <summary>
/// The status of the workload's backup job. The server sends the snake_case names, e.g.
/// "not_started" and "network_reconnecting"; Unknown and Fatal are also set by the app itself.
/// </summary>
[JsonConverter(typeof(SnakeCaseJobStatusConverter))]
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

internal class SnakeCaseJobStatusConverter() : JsonStringEnumConverter<JobStatus>(System.Text.Json.JsonNamingPolicy.SnakeCaseLower);
