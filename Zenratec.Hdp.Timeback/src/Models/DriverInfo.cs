namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// A driver, by its display name.
/// </summary>
public class DriverInfo
{
    public string DisplayName { get; set; } = "";
}
