namespace Zenratec.Hdp.Timeback.Utils.Windows;

/// <summary>
/// The running Windows version, e.g. 10.0.26100 on Windows 11 24H2.
/// </summary>
internal static class OperatingSystem
{
    public static Version Version => Environment.OSVersion.Version;
}
