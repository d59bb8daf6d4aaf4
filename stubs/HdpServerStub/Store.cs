// Stand-in for the HDP server: its in-memory state (see Program.cs). Nothing is kept across runs.
using System.Text.Json.Nodes;

namespace HdpServerStub;

public class Inventory
{
    public string uuid { get; set; } = Guid.NewGuid().ToString();
    public string name { get; set; } = "";
    /// <summary>The address the inventory is reached at.</summary>
    public string hostname { get; set; } = "";
    public int port { get; set; }
    public bool tls { get; set; }
    public int route_mode { get; set; }
    public string creator_id { get; set; } = "";
    public List<NetworkInterface> network_interfaces { get; set; } = [];
    public DateTime created_at { get; set; } = DateTime.UtcNow;
    public DateTime? refreshed_at { get; set; }
    internal string? AccessToken, RefreshToken;
}

public class NetworkInterface
{
    public string ipv4_address { get; set; } = "";
    public string mac_address { get; set; } = "";
}

public class Template
{
    public string uuid { get; set; } = Guid.NewGuid().ToString();
    public string name { get; set; } = "";
    public string creator_id { get; set; } = "";
    public TemplateSettings settings { get; set; } = new();
}

public class TemplateSettings
{
    public bool backup_instantly { get; set; }
    public TriggerEvents trigger_events { get; set; } = new();
    public string backup_scope { get; set; } = "";
    public JsonNode? schedule { get; set; }
}

public class TriggerEvents
{
    public List<int> options { get; set; } = [];
}

public class Job
{
    public string uuid { get; set; } = Guid.NewGuid().ToString();
    public string hv_type { get; set; } = "timeback";
    public string job_type { get; set; } = "backup";
    public string inventory_id { get; set; } = "";
    public string template_id { get; set; } = "";
    public TriggerEvents trigger_events { get; set; } = new();
    /// <summary>Each start request, with its body.</summary>
    public List<JobStart> starts { get; set; } = [];
}

public record JobStart(DateTime at, JsonNode? payload);

/// <summary>Workload of the management API; status uses the tray app's JobStatus order.</summary>
public class Workload
{
    public const int NotStarted = 1, Queued = 2;
    public string uuid { get; set; } = Guid.NewGuid().ToString();
    public int status { get; set; } = NotStarted;
    public string policy { get; set; } = "";
    public string job_id { get; set; } = "";
    public string inventory_id { get; set; } = "";
    internal string ConnectionKey = Guid.NewGuid().ToString("N");
}

public record Upload(string id, string file_name, string content_type, long size, DateTime received_at)
{
    internal byte[] Data = [];
}

public class Store
{
    public readonly Dictionary<string, Inventory> Inventories = [];
    public readonly Dictionary<string, Job> Jobs = [];
    public readonly Dictionary<string, Workload> Workloads = [];
    public readonly List<Upload> DiagnosticReports = [];
    /// <summary>Bodies posted to timeback/callbacks/{name} (update manager status, method results).</summary>
    public readonly Dictionary<string, List<JsonNode?>> Callbacks = [];
    public readonly Template Template;

    public Store(StubOptions options)
    {
        Template = new Template
        {
            name = options.Template.Name,
            creator_id = options.UserUuid,
            settings =
            {
                backup_instantly = options.Template.BackupInstantly,
                trigger_events = { options = [.. options.Template.TriggerEvents] },
                backup_scope = options.Template.BackupScope,
                schedule = JsonNode.Parse(options.Template.Schedule)
            }
        };
    }

    public Job CreateJob(string inventoryId, string templateId)
    {
        var job = new Job
        {
            inventory_id = inventoryId,
            template_id = templateId,
            trigger_events = { options = [.. Template.settings.trigger_events.options] }
        };
        Jobs[job.uuid] = job;
        return job;
    }

    public void StartJob(Job job, JsonNode? payload)
    {
        job.starts.Add(new JobStart(DateTime.UtcNow, payload));
        foreach (var w in Workloads.Values.Where(w => w.job_id == job.uuid))
            w.status = Workload.Queued;
    }
}
