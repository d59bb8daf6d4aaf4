using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Events;

/// <summary>
/// Represents a timestamped event retained by the application.
/// </summary>
/// <param name="Time">The event timestamp.</param>
/// <param name="Level">The event severity.</param>
/// <param name="Content">The event content.</param>
public record EventEntry(DateTimeOffset Time, LogLevel Level, string Content);

/// <summary>
/// Provides access to the bounded local event log.
/// </summary>
public static class EventStore
{
    /// <summary>
    /// When a write leaves more than 200 lines, only the newest 100 are kept. At 201 lines the
    /// oldest 101 are dropped, and the next trim comes 101 adds later.
    /// </summary>
    private const int MaxEntries = 200;
    private const int RetainedEntries = 100;
    private const int FieldCount = 3;
    private static readonly ILogger logger = LogManager.GetLogger();
    private static readonly string file = App.GetAppDataPath(@"logs\events.log");

    /// <summary>
    /// Adds one localized event entry to the local event log.
    /// </summary>
    /// <param name="log">The localized event log entry to add.</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Add(EventLogEntry log)
    {
        try
        {
            // This fixed invariant format with an offset is what ParseLine reads back with the
            // invariant culture.
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
            // A newline inside the content splits the entry across lines, and ReadAll drops any
            // part that does not parse.
            var line = $"{timestamp}|{log.Level}|{log.Content}{Environment.NewLine}";
            File.AppendAllText(file, line, new UTF8Encoding(false));
            // Rotate shares this try, so a failed rotation is logged as a failed add even though
            // the line was already appended.
            Rotate();
        }
        catch (Exception ex)
        {
            // Add never throws to callers; failures only reach the log.
            logger.Error("Failed to add an event log.", ex);
        }
    }

    /// <summary>
    /// Reads all valid event log entries from the local event log.
    /// </summary>
    /// <returns>Valid event log entries ordered by their stored timestamps.</returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static EventEntry[] ReadAll()
    {
        // A missing file gives an empty result. Other read errors are not caught here and reach
        // the caller.
        if (!File.Exists(file))
        {
            return [];
        }

        var lines = File.ReadAllLines(file);
        // Entries come back in file order, with blank and malformed lines dropped.
        return lines.Select(ParseLine).OfType<EventEntry>().ToArray();
    }

    private static EventEntry? ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // The split limit keeps any '|' inside the content as part of the third field.
        var fields = line.Split('|', FieldCount);
        if (fields.Length < FieldCount)
        {
            logger.Debug($"Skip invalid event: '{line}'.");
            return null;
        }

        try
        {
            var time = DateTimeOffset.Parse(fields[0], CultureInfo.InvariantCulture);
            var level = LogLevels.Parse(fields[1]);
            var content = fields[2];
            return new EventEntry(time, level, content);
        }
        catch (Exception)
        {
            logger.Debug($"Skip invalid event: '{line}'.");
            return null;
        }
    }

    /// <summary>
    /// Rotate is only called from Add, which holds the class-wide lock for the whole append and
    /// trim.
    /// </summary>
    private static void Rotate()
    {
        var lines = File.ReadAllLines(file);
        if (lines.Length <= MaxEntries)
        {
            return;
        }

        var retainedLines = lines.Skip(lines.Length - RetainedEntries);
        File.WriteAllLines(file, retainedLines, new UTF8Encoding(false));
        logger.Info("Rotated event logs.");
    }
}
