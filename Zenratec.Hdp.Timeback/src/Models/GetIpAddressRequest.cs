namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Destination picks the route for the local address; NoInventory skips the address HDP reports.
/// </summary>
public class GetIpAddressRequest
{
    public string Destination { get; set; } = null!;

    public bool NoInventory { get; set; }
}
