/*
 * A URL and connection key, both nullable, matching the two columns of the HdpBusinesses table.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class PutHdpBusinessInfoRequest
{
    public string? Url { get; set; }
    public string? ConnectionKey { get; set; }
}
