/*
 * Builds the log list the window shows. LoadDataAsync clears LogItems, merges application events
 * from EventStore with events fetched from the local service, and keeps the newest MaxItems by
 * time. Service JSON uses snake_case names, matched through jsonOptions; in the designer the
 * constructor fills sample rows instead.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Events;

namespace Zenratec.Hdpb.Agent.Wpf.Log;

public class LogsViewModel : BaseViewModel
{
    /// <summary>
    /// Caps both the service request's limit and the merged list.
    /// </summary>
    private const int MaxItems = 100;

    public ObservableCollection<LogItem> LogItems { get; } = new();

    private JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public LogsViewModel()
    {
        SetDesignTimeData();
    }

    public async Task LoadDataAsync()
    {
        LogItems.Clear();
        var appEvents = GetAppEvents();
        var serviceEvents = await GetServiceEventsAsync();

        // Sorting follows the merge, so 150 app events plus 100 service events leave only the 100
        // newest of 250.
        foreach (var item in appEvents.Concat(serviceEvents).OrderByDescending(x => x.Time).Take(MaxItems))
        {
            LogItems.Add(item);
        }
    }

    private IEnumerable<LogItem> GetAppEvents()
    {
        return EventStore.ReadAll().Select(x => new LogItem(x.Level, x.Time, x.Content));
    }

    private async Task<IEnumerable<LogItem>> GetServiceEventsAsync()
    {
        var events = new List<LogItem>();

        var api = new TimebackApiClient();
        var response = await api.GetAsync($"/local/logs?limit={MaxItems}");
        var obj = JsonSerializer.Deserialize<LogResponse>(response.Content, jsonOptions);
        foreach (var log in obj.Data)
        {
            var level = LogLevels.FromValue(log.Level);
            // The invariant culture makes the time string parse the same under any machine locale.
            var time = DateTimeOffset.Parse(log.Time, CultureInfo.InvariantCulture).ToLocalTime();
            var content = log.Content.Trim();
            events.Add(new LogItem(level, time, content));
        }

        return events;
    }

    private void SetDesignTimeData()
    {
        if (!WpfUtils.IsInDesignMode())
            return;

        var now = DateTimeOffset.Now;
        var text = "This is a log.";
        var counter = 1;
        // Three rows are added per pass and the count is checked only between passes, so the list
        // ends at 102, not 100.
        while (LogItems.Count < MaxItems)
        {
            LogItems.Add(new LogItem(LogLevel.Info, now, $"{text} {counter++}"));
            LogItems.Add(new LogItem(LogLevel.Warning, now, $"{text} {counter++}"));
            LogItems.Add(new LogItem(LogLevel.Error, now, $"{text} {counter++}"));
        }
    }
}
