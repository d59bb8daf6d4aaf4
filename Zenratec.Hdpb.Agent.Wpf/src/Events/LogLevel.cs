namespace Zenratec.Hdpb.Agent.Wpf.Events;

/// <summary>
/// The level of an event log; the values are those of the agent's logs (GET local/logs).
/// </summary>
public enum LogLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
