using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Request for adding a new routing rule
/// </summary>
public class AddRoutingRuleRequest
{
    /// <summary>
    /// Destination
    /// </summary>
    [Required] public string Destination { get; set; } = null!;

    /// <summary>
    /// Subnet mask
    /// </summary>
    [Required] public string SubnetMask { get; set; } = null!;

    /// <summary>
    /// Gateway
    /// </summary>
    [Required] public string Gateway { get; set; } = null!;

    /// <summary>
    /// Adapter
    /// </summary>
    [Required] public string Adapter { get; set; } = null!;
}
