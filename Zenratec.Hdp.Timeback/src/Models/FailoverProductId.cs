/*
 * Carries a single failover product ID, which may be null.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class FailoverProductId
{
    public string? ProductId { get; set; }
}
