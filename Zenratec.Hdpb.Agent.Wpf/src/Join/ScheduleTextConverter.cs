using Humanizer;
using Overview = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Join.Overview;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

/// <summary>
/// Represents a converter for converting schedule configurations to text.
/// </summary>
/// <param name="schedule">The schedule configuration used to be converted.</param>
internal class ScheduleTextConverter(dynamic schedule)
{
    /// <summary>
    /// Retrieves the schedule text based on the schedule type.
    /// </summary>
    /// <returns>The schedule text.</returns>
    /// <exception cref="ArgumentException">Thrown when an unknown schedule type is encountered.</exception>
    public string GetText()
    {
        // Matching below is case-sensitive, and a null or unlisted value throws ArgumentException.
        var scheduleType = (string)schedule.scheduleType;

        return scheduleType switch
        {
            "oneTime" => GetOneTimeScheduleText(),
            "cron" => GetCronScheduleText(),
            "repeat" => GetPeriodicScheduleText(),
            "manually" => Overview.Strings.Manually,
            _ => throw new ArgumentException("Unknown schedule type: " + scheduleType)
        };
    }

    /// <summary>
    /// Retrieves the text for a one-time schedule.
    /// </summary>
    /// <returns>
    /// The text for a one-time schedule.
    /// </returns>
    private string GetOneTimeScheduleText()
    {
        // The stored time is converted to local time before display. A string that doesn't parse
        // throws FormatException.
        var startAt = DateTimeOffset.Parse((string)schedule.oneTime.startAt).ToLocalTime();

        return string.Format(Overview.Strings.OneTime, startAt.ToString("yyyy-MM-dd HH:mm"));
    }

    /// <summary>
    /// Retrieves the text representation of a cron schedule.
    /// </summary>
    /// <returns>The text representation of the cron schedule.</returns>
    private string GetCronScheduleText()
    {
        var cronParts = ((string)schedule.cron.format).Split(' ');
        // Fields are taken in cron order: minute, hour, day of month, month, day of week. Fewer
        // than five fields throws, and any extra fields are ignored.
        var cron = new Cron(cronParts[0], cronParts[1], cronParts[2], cronParts[3], cronParts[4]);
        // Hour and minute are shown as written and only padded, so "7" and "5" give "07:05".
        var time = cron.Hour.PadLeft(2, '0') + ":" + cron.Minute.PadLeft(2, '0');

        // The month field is never read. Any day of month other than "*" gives monthly text, and
        // the day-of-week field is then ignored.
        if (cron.DayOfMonth == "*")
        {
            var dayOfWeekText = GetDaysOfWeekText(cron.DayOfWeek);

            return string.Format(Overview.Strings.Weekly, dayOfWeekText, time);
        }
        else
        {
            var dayOfMonthText = GetDaysOfMonthText(cron.DayOfMonth);

            return string.Format(Overview.Strings.Monthly, dayOfMonthText, time);
        }
    }

    /// <summary>
    /// Retrieves the text representation of a periodic schedule.
    /// </summary>
    /// <returns>The text representation of the schedule.</returns>
    private string GetPeriodicScheduleText()
    {
        // This is shown as stored, unlike the one-off time, which is parsed and made local.
        var startAt = (string)schedule.repeat.startAt;
        // Whole days count as hours, so 90 minutes gives "01:30" and a day gives "24:00".
        var time = TimeSpan.FromMinutes((int)schedule.repeat.interval);

        return string.Format(Overview.Strings.Periodic, startAt, $"{(int)time.TotalHours:00}:{time.Minutes:00}");
    }

    /// <summary>
    /// Gets a string representation of the specified day of the week.
    /// </summary>
    /// <param name="dayOfWeek">The day of the week as a comma-separated string of numbers (0-6).</param>
    /// <returns>A string representation of the specified day of the week.</returns>
    private static string GetDaysOfWeekText(string dayOfWeek)
    {
        if (dayOfWeek == "*")
        {
            return Overview.Strings.Everyday;
        }

        // A list containing the sorted integer days of the week (0-6) from the input string.
        var days = dayOfWeek.Split(',').Select(int.Parse).Order().ToList();

        // Non-numeric entries have already thrown FormatException in int.Parse. This rejects
        // numbers outside 0-6, where 0 is Sunday.
        if (days.Any(x => x is < 0 or > 6))
        {
            throw new ArgumentException("Invalid day of week: " + dayOfWeek);
        }

        // The list is sorted, so input order doesn't matter, but duplicates such as "1,1,2,3,4,5"
        // match no preset.
        if (days.SequenceEqual(new[] { 0, 1, 2, 3, 4, 5, 6 }))
        {
            return Overview.Strings.Everyday; // 0,1,2,3,4,5,6
        }

        if (days.SequenceEqual(new[] { 1, 2, 3, 4, 5 }))
        {
            return Overview.Strings.Weekdays; // 1,2,3,4,5
        }

        if (days.SequenceEqual(new[] { 0, 6 }))
        {
            return Overview.Strings.Weekends; // 0,6
        }

        var map = GetWeekdayMap();

        return string.Join(',', days.Select(x => map[x]));
    }

    /// <summary>
    /// Gets a string representation of the specified day of the month.
    /// </summary>
    /// <param name="dayOfMonth">The day of the month as a comma-separated string of numbers (1-31).</param>
    /// <returns>A string representation of the specified day of the month.</returns>
    private static string GetDaysOfMonthText(string dayOfMonth)
    {
        // There is no range check here. Humanizer ordinals follow the current culture, so in
        // English "1,15" gives "1st,15th".
        var days = dayOfMonth.Split(',').Select(x => int.Parse(x).Ordinalize());

        return string.Join(',', days);
    }

    /// <summary>
    /// Generates a dictionary that maps integers representing days of the week to their corresponding names.
    /// </summary>
    /// <returns>A dictionary that maps integers representing days of the week to their corresponding names.</returns>
    private static Dictionary<int, string> GetWeekdayMap()
    {
        var dayOfWeek = new Dictionary<int, string>();

        // A Sunday, so that index 0 maps to Sunday
        var startDate = new DateTime(2025, 8, 31);

        for (var i = 0; i < 7; i++)
        {
            var currentDate = startDate.AddDays(i);
            // Day names follow the current culture.
            dayOfWeek.Add(i, currentDate.ToString("dddd"));
        }

        return dayOfWeek;
    }

    /// <summary>
    /// Represents a Cron expression.
    /// </summary>
    /// <param name="Minute">The minute.</param>
    /// <param name="Hour">The hour.</param>
    /// <param name="DayOfMonth">The day of the month.</param>
    /// <param name="Month">The month.</param>
    /// <param name="DayOfWeek">The day of the week.</param>
    private record Cron(string Minute, string Hour, string DayOfMonth, string Month, string DayOfWeek);
}
