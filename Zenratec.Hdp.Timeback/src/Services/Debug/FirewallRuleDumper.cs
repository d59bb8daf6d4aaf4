/*
 * Writes every rule from FirewallUtils.GetFirewallRules to one file named "firewall" in the given
 * folder. Each rule becomes a block: its name in brackets, then one "key = value" line per
 * property. File.Create replaces an existing file, and the folder must already exist.
 */
using System.IO;
using System.Text;

namespace Zenratec.Hdp.Timeback.Services.Debug;

class FirewallRuleDumper
{
    public static void Dump(string dstDirName)
    {
        using var sw = new StreamWriter(File.Create(Path.Combine(dstDirName, "firewall")));
        
        foreach (var r in FirewallUtils.GetFirewallRules())
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[{r.Name}]");
            sb.AppendLine($"Description = {r.Description}");
            sb.AppendLine($"Action = {r.Action}");
            sb.AppendLine($"ApplicationName = {r.ApplicationName}");
            sb.AppendLine($"Direction = {r.Direction}");
            sb.AppendLine($"Enabled = {r.Enabled}");
            sb.AppendLine($"Grouping = {r.Grouping}");
            sb.AppendLine($"Interfaces = {r.Interfaces}");
            sb.AppendLine($"InterfaceTypes = {r.InterfaceTypes}");
            sb.AppendLine($"LocalAddresses = {r.LocalAddresses}");
            sb.AppendLine($"LocalPorts = {r.LocalPorts}");
            sb.AppendLine($"Profiles = {r.Profiles}");
            sb.AppendLine($"Protocol = {r.Protocol}");
            sb.AppendLine($"RemoteAddresses = {r.RemoteAddresses}");
            sb.AppendLine($"RemotePorts = {r.RemotePorts}");
            // AppendLine followed by WriteLine leaves a blank line between blocks.
            sw.WriteLine(sb.ToString());
        }
    }
}
