namespace Zenratec.Hdpb.Agent.Wpf.Events;

/// <summary>
/// Represents an event log entry.
/// </summary>
/// <param name="Level">The level of the event log entry.</param>
/// <param name="Content">The content of the event log entry.</param>
public record EventLogEntry(LogLevel Level, string Content);
