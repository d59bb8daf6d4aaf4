namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// An event log entry; Time is a date and time text.
/// </summary>
public class EventLog
{
    public string Time { get; set; } = null!;

    public string Content { get; set; } = null!;

    public int Level { get; set; }

    public string Category { get; set; } = null!;

    public string User { get; set; } = null!;
}
