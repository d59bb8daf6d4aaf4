using System.Management;

namespace Zenratec.Hdp.Timeback.Utils.Windows;

public static class Wmi
{
    /// <summary>
    /// Runs a WQL query in the given namespace and returns all objects found.
    /// </summary>
    public static ManagementBaseObject[] Invoke(string query, string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementBaseObject>().ToArray();
    }
}
