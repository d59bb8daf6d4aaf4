/*
 * Deserializes a job description and resets a registry key for every volume of every listed job to
 * fresh progress counters: zero job bytes, zero elapsed seconds and the volume's total bytes.
 * JobStatsArgs maps the snake_case JSON of a job ID and its jobs, each with a per-volume GUID and
 * size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class JobStatsArgs
{
    [JsonPropertyName("job_id")] public string JobId { get; set; }

    [JsonPropertyName("bareos_jobs")] public BareosJob[] BareosJobs { get; set; }

    public class BareosJob
    {
        [JsonPropertyName("bareos_job_name")] public string Name { get; set; }

        [JsonPropertyName("job_instance_id")] public string JobInstanceId { get; set; }

        [JsonPropertyName("volumes")] public Volume[] Volumes { get; set; }

        public class Volume
        {
            [JsonPropertyName("guid")] public string Guid { get; set; }

            [JsonPropertyName("total_bytes")] public long TotalBytes { get; set; }
        }
    }
}

internal class InitJobStats : IMethod
{
    public string Invoke(string args)
    {
        var jobStatsArgs = JsonSerializer.Deserialize<JobStatsArgs>(args);
        // Both the jobs array and each volumes array must be present; a missing one makes foreach
        // throw.
        foreach (var job in jobStatsArgs.BareosJobs)
        {
            foreach (var volume in job.Volumes)
            {
                var key = $"SOFTWARE\\ZENRATEC\\HDP\\TimeBack\\Plugin\\Jobs\\{job.Name}\\{volume.Guid}";
                using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Deleting the whole subtree first drops values left by an earlier run. The false
                // argument means no exception is thrown when the key does not exist yet.
                rootKey.DeleteSubKeyTree(key, false);
                using var regKey = rootKey.CreateSubKey(key, true);
                regKey.SetValue("JobBytes", 0, RegistryValueKind.QWord);
                regKey.SetValue("TotalBytes", volume.TotalBytes, RegistryValueKind.QWord);
                regKey.SetValue("ElapsedSeconds", 0, RegistryValueKind.DWord);
            }
        }

        return null;
    }
}
