namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// Reads the Windows Firewall rules through the HNetCfg.FwPolicy2 COM object.
/// </summary>
internal static class FirewallUtils
{
    /// <summary>
    /// Returns the INetFwRule objects of the current firewall policy.
    /// </summary>
    public static IEnumerable<dynamic> GetFirewallRules()
    {
        var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!;
        dynamic policy = Activator.CreateInstance(policyType)!;
        foreach (var rule in policy.Rules)
        {
            yield return rule;
        }
    }
}
