/*
 * Writes recent events of one Windows event log to text files, one file per provider, under the
 * folder EventLogs/<log name>. The constructor creates that folder. Dump queries the given
 * provider's events from the last three months, and WriteFile formats each record with its time,
 * level name, ID and description. A failure for one source is logged, and DumpAll goes on with the
 * rest.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Globals;

namespace Zenratec.Hdp.Timeback.Services.Debug;

class EventLogsDumper
{
    private string eventLogName;    // Application, etc.
    private string dstDirName;
    /// <summary>
    /// Resolved through Application.GetLogger when the instance is created.
    /// </summary>
    private ILogger logger = Application.GetLogger<EventLogsDumper>();

    public EventLogsDumper(string eventLogName, string dstDirName)
    {
        this.eventLogName = eventLogName;
        this.dstDirName = Path.Combine(dstDirName, "EventLogs", eventLogName);
        // CreateDirectory also creates missing parents and does nothing if the folder exists.
        Directory.CreateDirectory(this.dstDirName);
    }

    public void DumpAll(string[] sources)
    {
        foreach (var source in sources)
        {
            Dump(source);
        }
    }

    public void Dump(string source)
    {
        logger.LogDebug($"Dump event logs: '{eventLogName}/{source}'.");
        try
        {
            var eventLogs = QueryEventLogs(source);
            WriteFile(eventLogs);
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
        }
    }

    private List<EventLogRecord> QueryEventLogs(string source)
    {
        // Date cuts the time to midnight, so the window starts at the beginning of the day three
        // months back.
        var dateStr = DateTime.Now.AddMonths(-3).Date.ToString("yyyy-MM-ddTHH:mm:ss");
        var eventQuery = new EventLogQuery(eventLogName, PathType.LogName, $"*[System/Provider/@Name='{source}' and" +
                 $" System/TimeCreated/@SystemTime>='{dateStr}']");
        var eventLogs = new List<EventLogRecord>();

        using var reader = new EventLogReader(eventQuery);
        // ReadEvent returns null after the last event, which ends the loop.
        while (reader.ReadEvent() is EventLogRecord record)
        {
            eventLogs.Add(record);
        }
        return eventLogs;
    }

    private void WriteFile(List<EventLogRecord> eventLogs)
    {
        // A source with no matching events produces no file.
        if (eventLogs.Count == 0) return;

        // The file is named after the first record's provider, and File.Create replaces any
        // existing file.
        using var sw = new StreamWriter(File.Create(Path.Combine(dstDirName, eventLogs[0].ProviderName)));
        foreach (var record in eventLogs)
        {
            // TimeCreated can be null, which leaves the brackets empty.
            var time = record.TimeCreated?.ToString("yyyy-MM-dd HH:mm:ss");
            var level = GetLevel(record.Level);
            sw.WriteLine($"[{time}] [{level}] ({record.Id})");
            // A null description writes only a blank line.
            sw.WriteLine(record.FormatDescription());
            sw.WriteLine("\n-----------\n");
            record.Dispose();
        }
    }

    private string GetLevel(byte? level)
    {
        // Maps event levels 0 to 5 to names, and any other value, or null, gives an empty string.
        return level switch
        {
            0 => "LogAlways",
            1 => "Critical",
            2 => "Error",
            3 => "Warning",
            4 => "Information",
            5 => "Verbose",
            _ => ""
        };
    }
}
