namespace Zenratec.Hdp.Timeback.Models;

public class MediaCreationStatus
{
    public StatusCode Status { get; set; }
    public int Percentage { get; set; }
    public string? Detail { get; set; }

    /// <summary>
    /// Sent as a number: 1 pending through 6 cancelled; 0 before any creation started.
    /// </summary>
    public enum StatusCode
    {
        Pending = 1,
        Running,
        Done,
        Error,
        Cancelling,
        Cancelled,
    }
}
