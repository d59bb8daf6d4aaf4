/*
 * Installs or updates the agent, then starts its service and hands it a ticket. Invoke
 * deserializes the arguments into a field that the private methods read. A reinstall happens when
 * the local DLL version is older than the requested one or the service is missing. It backs up
 * plugins.json, removes the old service and files, downloads and unpacks the package, reinstalls
 * the service and restores plugins.json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class Install : IMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    private Args args;

    public string Invoke(string args)
    {
        this.args = JsonSerializer.Deserialize<Args>(args);
        if (NeedUpdate())
        {
            InstallHdpAgent();
        }
        else
        {
            logger.Info("HDP Agent is up-to-date.");
        }

        if (this.args.DebugMode)
        {
            HdpAgentUtils.EnableDebugLogs();
        }

        HdpAgentServiceManager.StartService();
        HdpAgentUtils.WriteTicket(JsonSerializer.Serialize(this.args.Ticket));
        return null;
    }

    private bool NeedUpdate()
    {
        var local = HdpAgentUtils.GetVersion();
        // Parsing throws on a missing or malformed version string: "2.1" parses, but "latest" does
        // not.
        var remote = new Version(args.AgentVersion);
        logger.Debug($"HDP Agent version: local={local}; remote={remote}.");
        // For example, local 1.4.0 against remote 1.5.0 compares below zero and triggers a
        // reinstall. Equal versions fall through to the service check.
        if (local.CompareTo(remote) < 0)
        {
            return true;
        }

        if (HdpAgentServiceManager.GetService() == null)
        {
            logger.Warning("The HDP Agent service does not exist.");
            return true;
        }

        return false;
    }

    private void InstallHdpAgent()
    {
        var hdpAgentPluginsInfo = new HdpAgentPluginsInfo();
        // Backup must run before RemoveProgramFiles deletes the directory that holds plugins.json.
        hdpAgentPluginsInfo.Backup();
        HdpAgentServiceManager.RemoveService();
        HdpAgentUtils.RemoveProgramFiles();

        // GetTempFileName creates an empty file. The download goes to that name plus ".zip", and
        // both files are deleted in the finally block even if extraction fails.
        var tempFile = Path.GetTempFileName();
        var downloadFile = tempFile + ".zip";
        logger.Info($"Download HDP Agent package to '{downloadFile}'.");
        var client = new HttpClient
        {
            Url = args.ApiUrl + "/hdp-agent/files/hdp-agent.zip",
            BearerToken = args.ApiToken
        };
        client.DownloadFile(downloadFile);
        logger.Info("Install HDP Agent package.");
        try
        {
            var targetDir = HdpAgentUtils.ProgramDir;
            // Create directory first to make sure the directory permission is correct. 
            Directory.CreateDirectory(targetDir);
            ZipFile.ExtractToDirectory(downloadFile, targetDir);
        }
        finally
        {
            File.Delete(downloadFile);
            File.Delete(tempFile);
        }

        HdpAgentServiceManager.InstallService();
        hdpAgentPluginsInfo.Recover();
    }

    private class Args
    {
        [JsonPropertyName("api_url")] public string ApiUrl { get; set; }

        [JsonPropertyName("api_token")] public string ApiToken { get; set; }

        [JsonPropertyName("agent_version")] public string AgentVersion { get; set; }

        [JsonPropertyName("ticket")] public object Ticket { get; set; }

        [JsonPropertyName("debug")] public bool DebugMode { get; set; }
    }
}
