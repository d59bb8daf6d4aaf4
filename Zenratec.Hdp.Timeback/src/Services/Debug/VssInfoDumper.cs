/*
 * Saves the output of "vssadmin list" for shadows, shadowstorage, providers and writers to files
 * named after each list type in a VSS subfolder that the constructor creates.
 */
using System.IO;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.Debug;

class VssInfoDumper
{
    private string dstDirName;

    public VssInfoDumper(string dstDirName)
    {
        this.dstDirName = Path.Combine(dstDirName, "VSS");
        Directory.CreateDirectory(this.dstDirName);
    }

    public void Dump()
    {
        ExecuteAndDump("shadows");
        ExecuteAndDump("shadowstorage");
        ExecuteAndDump("providers");
        ExecuteAndDump("writers");
    }

    private void ExecuteAndDump(string name)
    {
        var filePath = Path.Combine(dstDirName, name);
        var result = new Executor("vssadmin", "list " + name).Execute();
        // Writes only result.Output, replacing any existing file.
        File.WriteAllText(filePath, result.Output);
    }
}
