/*
 * Holds a single nullable IpAddress string and nothing else.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class Hostname
{
    public string? IpAddress { get; set; }
}
