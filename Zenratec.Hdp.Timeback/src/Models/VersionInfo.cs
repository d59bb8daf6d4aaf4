namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Version of the agent (Version, BuildDate) and of the installed application (AppVersion,
/// AppProduct).
/// </summary>
public class VersionInfo
{
    public string? Version { get; set; }
    public string? BuildDate { get; set; }
    public string? AppVersion { get; set; }
    public string? AppProduct { get; set; }
}
