using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// The product id that identifies this machine: Windows' own, or the failover id that
/// <c>POST local/product-id</c> stored when failover is enabled.
/// </summary>
public static class SystemProductId
{
    /// <summary>
    /// 0 when <see cref="Value"/> is Windows' product id, 1 when it is the failover id.
    /// </summary>
    public static int Status => IsFailoverEnabled() ? 1 : 0;

    public static string Value => IsFailoverEnabled() ? GetFailoverValue() : RealValue;

    /// <summary>
    /// Windows' product id, whatever the failover setting.
    /// </summary>
    public static string RealValue
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return (string)(key?.GetValue("ProductId") ?? "");
        }
    }

    private static bool IsFailoverEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP");
        return key?.GetValue("EnableSystemProductIdFailover") as int? == 1;
    }

    private static string GetFailoverValue()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP");
        return (string)(key?.GetValue("SystemProductId") ?? "");
    }
}
