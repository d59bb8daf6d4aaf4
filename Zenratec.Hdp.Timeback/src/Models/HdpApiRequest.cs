namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// An HDP API call: Endpoint is under {url}/vmbackup/api/v1, Parameters is the query string and
/// Timeout is in seconds.
/// </summary>
public class HdpApiRequest
{
    public string Method { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string? Parameters { get; set; }
    public object? Payload { get; set; }
    public int Timeout { get; set; } = 60;
}
