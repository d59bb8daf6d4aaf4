/*
 * Immutable log entry whose Timestamp shows Time in local time.
 */
using Zenratec.Hdpb.Agent.Wpf.Events;

namespace Zenratec.Hdpb.Agent.Wpf.Log;

public record LogItem(LogLevel Level, DateTimeOffset Time, string Content)
{
    public string Timestamp => Time.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
}
