namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Timeout is in milliseconds per probe; the defaults are those of tracert.
/// </summary>
public class TraceRouteRequest
{
    public string Destination { get; set; } = null!;

    public int MaxHops { get; set; } = 30;

    public int Timeout { get; set; } = 4000;
}
