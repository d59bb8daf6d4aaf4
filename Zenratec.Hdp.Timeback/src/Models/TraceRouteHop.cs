namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// One hop with three probes; a round trip of -1 (ms) is a probe without reply.
/// </summary>
public class TraceRouteHop
{
    public int HopNumber { get; set; }

    public string? IpAddress { get; set; }

    public int[] RoundTrips { get; set; } = new int[3];

    public override string ToString() => $"{HopNumber} {string.Join(" ", RoundTrips)} {IpAddress}";
}
