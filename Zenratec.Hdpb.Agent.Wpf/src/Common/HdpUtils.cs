/*
 * Static helpers that call the management API through HdpApiClient to read the configured
 * workload, change its policy, start its backup, fetch the bound server URL, and open the
 * management web page. GetWorkloadAsync wraps GetWorkloadAsyncCore and turns any failure into a
 * null result unless the caller asks for a rethrow. The policy update and backup calls use
 * InvokeAsync and only log a warning on a non-2xx response, so their callers get no failure
 * signal. App.Config supplies the workload id and server URL.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text.Json;

namespace Zenratec.Hdpb.Agent.Wpf.Common;


public class HdpUtils
{
    private static ILogger logger = LogManager.GetLogger();

    /// <summary>
    /// Snake-case naming lets a JSON field such as "policy_id" bind to a property named PolicyId
    /// during deserialization.
    /// </summary>
    private static JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static async Task<Workload?> GetWorkloadAsync(bool throwOnError = false)
    {
        try
        {
            return await GetWorkloadAsyncCore();
        }
        catch (Exception e)
        {
            // The event is recorded before the throwOnError check, so a failed request with a
            // known URL is logged as an event whether or not the exception is rethrown.
            if (e is TimebackApiException tbApiEx && !string.IsNullOrEmpty(tbApiEx.Url))
            {
                Events.EventStore.Add(Events.EventLogs.HdpRequestFailed(tbApiEx.Url, tbApiEx.ErrorCode));
            }

            if (throwOnError)
                throw;

            // HdpApiException failures log only their message as a warning, while any other
            // exception logs its full text, including the stack trace, as an error.
            if (e is HdpApiException hdpApiEx)
                logger.Warning(hdpApiEx.Message);
            else
                logger.Error(e.ToString());

            return null;
        }
    }

    private static async Task<Workload?> GetWorkloadAsyncCore()
    {
        var id = App.Config.WorkloadId;
        // With no workload configured, no request is sent and the result is null, the same value a
        // swallowed failure returns.
        if (string.IsNullOrEmpty(id))
            return null;

        var response = await new HdpApiClient
        {
            Method = "GET",
            Endpoint = $"/management/workloads/{id}"
        }.InvokeOrThrowAsync();

        return JsonSerializer.Deserialize<Workload>(response.Content, jsonOptions);
    }


    public static async Task UpdateWorkloadPolicyAsync(string workloadId, string policyId)
    {
        logger.Info($"Update the policy to '{policyId}' for the workload '{workloadId}'.");

        var response = await new HdpApiClient
        {
            Method = "PUT",
            Endpoint = $"/management/workloads/{workloadId}",
            Payload = new
            {
                policy = policyId
            }
        }.InvokeAsync();

        if (!response.IsSuccessful)
            logger.Warning($"Failed to upload workload policy: {response}");
    }

    public static async Task BackupWorkloadAsync(string workloadId)
    {
        logger.Info($"Start backing up workload '{workloadId}'.");

        var response = await new HdpApiClient
        {
            Method = "POST",
            Endpoint = $"/management/workloads/{workloadId}",
            Payload = new
            {
                action = "start"
            }
        }.InvokeAsync();

        if (!response.IsSuccessful)
            logger.Warning($"Failed to start backing up workload: {response}");
    }

    public static async Task<string?> GetServerUrlAsync()
    {
        var response = await new HdpApiClient
        {
            Method = "GET",
            Endpoint = $"/management/bind",
        }.InvokeAsync();

        if (!response.IsSuccessful)
        {
            logger.Warning($"Failed to get management binding info: {response}");
            return null;
        }

        // If the body has no "url" key, the cast yields null.
        var jobj = JObject.Parse(response.Content);
        return (string?)jobj["url"];
    }

    public static void OpenManagementServerWebPage()
    {
        // UseShellExecute is required so the URL opens in the default handler rather than being
        // run as an executable path.
        Process.Start(new ProcessStartInfo
        {
            FileName = App.Config.ServerUrl + "/hdppro/",
            UseShellExecute = true
        });
    }
}
