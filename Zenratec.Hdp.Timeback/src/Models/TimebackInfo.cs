/*
 * Build date and version, both nullable strings that are unset by default.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class TimebackInfo
{
    public string? BuildDate { get; set; }
    public string? Version { get; set; }
}
