namespace Zenratec.Hdp.Timeback.Utils;

public static class TimeUtils
{
    /// <summary>
    /// The local time zone's current offset from UTC in minutes, e.g. 480 for UTC+8.
    /// </summary>
    public static int GetTimeZoneOffset()
    {
        return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
    }
}
