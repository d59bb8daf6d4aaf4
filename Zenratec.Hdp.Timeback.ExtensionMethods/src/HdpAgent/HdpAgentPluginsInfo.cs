/*
 * Copies the agent's plugins.json text into memory on Backup and writes it back on Recover;
 * Recover writes nothing when no file was read or the file was empty.
 */
using System.IO;

namespace Zenratec.Hdp.Timeback.ExtensionMethods.HdpAgent;

internal class HdpAgentPluginsInfo
{
    private readonly string fileName = Path.Combine(HdpAgentUtils.ProgramDir, "plugins.json");
    private string? content;

    public void Backup()
    {
        if (File.Exists(fileName))
        {
            content = File.ReadAllText(fileName);
        }
    }

    public void Recover()
    {
        if (!string.IsNullOrEmpty(content))
        {
            File.WriteAllText(fileName, content);
        }
    }
}
