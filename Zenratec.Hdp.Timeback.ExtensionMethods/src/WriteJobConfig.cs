/*
 * Writes the decoded request content to job.json in a per-job folder under ProgramData, creating
 * the folder when needed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class WriteJobConfig : IMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public string Invoke(string args)
    {
        var configArgs = JsonSerializer.Deserialize<Args>(args);
        logger.Info($"Write job config files for job: {configArgs.JobName}.");
        var jobsPath = Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("ProgramData"),
            @"ZENRATEC\HDP\TimeBack\Plugin\Jobs\"));
        // The job name is joined before the path is normalized, so a name like "..\x" resolves
        // outside the jobs folder and fails the prefix check. The trailing backslash kept on
        // jobsPath stops a sibling folder such as "Jobs2" from passing.
        var fullPath = Path.GetFullPath(jobsPath + configArgs.JobName + @"\job.json");
        if (!fullPath.StartsWith(jobsPath, StringComparison.Ordinal))
            throw new InvocationException($"Invalid job name: {configArgs.JobName}.");
        var directory = Directory.GetParent(fullPath);
        if (!directory.Exists) directory.Create();
        File.WriteAllText(fullPath, Tools.Decode(configArgs.Content));
        return null;
    }

    private class Args
    {
        [JsonPropertyName("job_name")] public string JobName { get; set; }

        [JsonPropertyName("content")] public string Content { get; set; }
    }
}
