/*
 * HDP UUID and inventory ID, matching the two columns of the Registration table; both may be null.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class RegistrationInfo
{
    public string? HdpUuid { get; set; }
    public string? InventoryId { get; set; }
}
