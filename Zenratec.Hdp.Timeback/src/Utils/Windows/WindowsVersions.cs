namespace Zenratec.Hdp.Timeback.Utils.Windows;

/// <summary>
/// Windows releases by version number.
/// </summary>
internal static class WindowsVersions
{
    public static readonly Version V24H2 = new(10, 0, 26100);
}
