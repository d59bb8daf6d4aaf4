namespace Zenratec.Hdp.Timeback.Models;

public class MediaCreationStatus
{
    public int Status { get; set; }
    public int Percentage { get; set; }
    public string? Detail { get; set; }
}
