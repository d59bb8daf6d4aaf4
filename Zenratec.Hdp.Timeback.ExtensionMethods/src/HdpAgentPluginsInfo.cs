/*
 * Keeps the text of plugins.json from the agent program directory in memory so it can be written
 * back after a reinstall. Recover writes nothing when Backup found no file or empty text.
 */
using System;
using System.IO;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class HdpAgentPluginsInfo
{
    private readonly string fileName = Path.Combine(HdpAgentUtils.ProgramDir, "plugins.json");
    private string content;

    public void Backup()
    {
        if (File.Exists(fileName))
        {
            content = File.ReadAllText(fileName);
        }
    }

    public void Recover()
    {
        if (!String.IsNullOrEmpty(content))
        {
            File.WriteAllText(fileName, content);
        }
    }
}
